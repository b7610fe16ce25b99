/*
 * Runs the DTM add-in's "DTM UPDATE" key-in against a fresh copy of dtm.xml for every test. Update
 * points Default_XIN_File in the add-in assembly's .config file at a chosen XIN file, runs the
 * key-in answering Yes to every message box, and restores the config text in finally. Descriptions
 * takes a name-to-description snapshot of the open design's features, so a test can compare the
 * result with an expected map or with the state before the run. The error theory checks that every
 * failure leaves the descriptions unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Bentley.MicroStation;
using DTMTools_NS;
using HostStandIn;
using Tests.Support;
using Xunit;

namespace Tests.DTMTools
{
    [Collection("Host")]
    public class DTMToolsTests
    {
        // The add-in is loaded once per process, as the host does.
        private static readonly AddIn s_addIn = AddInHost.Load(typeof(DTMAddIn).Assembly);

        /// <summary>
        /// Test data copied beside the test binaries.
        /// </summary>
        private static readonly string s_data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "DTMTools");

        /// <summary>
        /// A GUID-named folder per test instance, so edits to the design stay in this test's copy.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each test opens its own copy, so changes such as removing the active surface do not leak
        /// into other tests.
        /// </summary>
        public DTMToolsTests()
        {
            Directory.CreateDirectory(m_dir);
            File.Copy(Path.Combine(s_data, "dtm.xml"), Path.Combine(m_dir, "dtm.xml"));
            DesignStore.Open(Path.Combine(m_dir, "dtm.xml"));
        }

        private static Dictionary<string, string> Descriptions()
        {
            // Throws if two features share a name; a feature without a description attribute maps
            // to null.
            return DesignStore.Root.Descendants("Feature").ToDictionary(f => (string)f.Attribute("name"), f => (string)f.Attribute("description"));
        }

        // Runs the key-in with Default_XIN_File set in the add-in's config file, answering Yes.
        private static List<string> Update(string xinFile)
        {
            // The add-in's settings file is its assembly path with ".config" appended.
            string config = typeof(DTMAddIn).Assembly.Location + ".config";
            string original = File.ReadAllText(config);
            XDocument doc = XDocument.Parse(original);
            // Single throws unless exactly one add element has this key.
            doc.Descendants("add").Single(a => (string)a.Attribute("key") == "Default_XIN_File").SetAttributeValue("value", xinFile);
            doc.Save(config);
            try
            {
                // Returns the text of each message box in the order shown, answering Yes to each.
                return MessageBoxes.Answer(() => AddInHost.Keyin("DTM UPDATE"), DialogResult.Yes);
            }
            finally
            {
                // Puts the original text back even when the key-in throws, so later tests see the
                // unchanged config.
                File.WriteAllText(config, original);
            }
        }

        [Fact]
        public void LoadSetsAppNameAndRunSubscribes()
        {
            Assert.Equal("DTM Feature Update", DTMAddIn.AppName);
            // These private event fields are read by reflection; a non-null value means some
            // handler is subscribed.
            FieldInfo reload = typeof(AddIn).GetField("ReloadEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo unloaded = typeof(AddIn).GetField("UnloadedEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.NotNull(reload.GetValue(s_addIn));
            Assert.NotNull(unloaded.GetValue(s_addIn));
        }

        [Fact]
        public void StartUpdatesFeaturesFromDefaultXinFile()
        {
            List<string> messages = Update(Path.Combine(s_data, "features.xin"));

            // Three features are offered for update but only two change, because DT1 keeps its own
            // description.
            Assert.Equal(new[] { "Update 3 Features in the surface \"Existing\"?", "2 Features updated with descriptions" }, messages);
            // EP1 takes its first style's description; DT1's style has none, so it keeps its own.
            Assert.Equal(new Dictionary<string, string> { { "EP1", "Edge of pavement" }, { "CL1", "Centre line" }, { "DT1", "kept" } }, Descriptions());
        }

        [Fact]
        public void PwPathIsResolvedThroughTheDatasource()
        {
            string datasource = Path.Combine(m_dir, "ds");
            Directory.CreateDirectory(Path.Combine(datasource, "Civil", "Standards"));
            File.Copy(Path.Combine(s_data, "features.xin"), Path.Combine(datasource, "Civil", "Standards", "Features.xin"));
            // Saved and restored in finally because environment variables are process-wide.
            string saved = Environment.GetEnvironmentVariable("PW_DATASOURCE");
            Environment.SetEnvironmentVariable("PW_DATASOURCE", datasource);
            try
            {
                // Upper and lower case here differ from the copy at
                // ds\Civil\Standards\Features.xin, and the path also carries server and Documents
                // parts; the test expects it to resolve to that copy anyway.
                List<string> messages = Update(@"pw:\\server:ds\Documents\civil\STANDARDS\features.xin");

                Assert.Equal("2 Features updated with descriptions", messages.Last());
                Assert.Equal("Centre line", Descriptions()["CL1"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PW_DATASOURCE", saved);
            }
        }

        [Theory]
        [InlineData(false, "<FeatureStyleCollection />", "No active InRoads surface to update")]
        [InlineData(true, "<Styles><FeatureStyle ItemName=\"EDGE\" Description=\"E\" /></Styles>", "Error loading feature styles: Invalid XIN File Format")]
        [InlineData(true, "<FeatureStyleCollection><FeatureStyle ItemName=\"EDGE\" Description=\"E\" /><FeatureStyle ItemName=\"EDGE\" /></FeatureStyleCollection>", "Error loading feature styles: ")]
        public void ErrorsUpdateNothing(bool activeSurface, string xin, string firstMessage)
        {
            if (!activeSurface)
            {
                // Setting an attribute to null removes it, leaving the design with no active
                // surface.
                DesignStore.Root.Element("Surfaces").SetAttributeValue("active", null);
            }
            string xinFile = Path.Combine(m_dir, "features.xin");
            File.WriteAllText(xinFile, xin);
            Dictionary<string, string> before = Descriptions();

            List<string> messages = Update(xinFile);

            Assert.StartsWith(firstMessage, messages[0]);
            // With a surface, the load error is followed by a "no styles" message; without one,
            // the first message is the only one.
            Assert.Equal(activeSurface ? "No Feature Styles found in XIN file" : firstMessage, messages.Last());
            // Dictionary equality compares contents, so any changed description fails here.
            Assert.Equal(before, Descriptions());
        }
    }
}
