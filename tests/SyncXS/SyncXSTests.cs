/*
 * Drives the SyncXS add-in against a temporary copy of a test design kept in an XML store, through
 * key-ins, reflection on the form's private controls and simulated button clicks. Each test
 * instance copies xs.xml into its own GUID-named folder and opens it in DesignStore before the
 * test body runs. Dispose closes any open main dialog and deletes that folder. The add-in is
 * loaded once in a static field and shared by every test in the "Host" collection, and xUnit does
 * not run tests of one collection in parallel. Other tests call Symbology, KeyPoints and
 * CrossSections directly to check fallbacks, ordering and discovery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Bentley.MicroStation;
using Bentley.SyncXS;
using HostStandIn;
using Tests.Support;
using Xunit;
using BE = Bentley.Interop.MicroStationDGN;

namespace Tests.SyncXS
{
    /// <summary>
    /// Joining the shared collection keeps these tests from running alongside others that use the
    /// same static host, add-in and DesignStore state.
    /// </summary>
    [Collection("Host")]
    public class SyncXSTests : IDisposable
    {
        // The add-in is loaded once per process, as the host does.
        private static readonly AddIn s_addIn = AddInHost.Load(typeof(SyncXSAddIn).Assembly);

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder for the
        /// design copy and any log file; the "N" format leaves out the hyphens.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Copies the design from the output Data folder and opens the copy, so saves and logs
        /// never touch the packaged file; File.Copy cannot meet an existing target in a freshly
        /// created folder.
        /// </summary>
        public SyncXSTests()
        {
            Directory.CreateDirectory(m_dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "SyncXS", "xs.xml"), Design);
            DesignStore.Open(Design);
        }

        private string Design => Path.Combine(m_dir, "xs.xml");

        /// <summary>
        /// The null and IsDisposed checks cover tests that never showed the form or whose form is
        /// already gone; the recursive delete removes the design copy and any log together.
        /// </summary>
        public void Dispose()
        {
            if (SyncXSForm.mainDialog != null && !SyncXSForm.mainDialog.IsDisposed)
            {
                SyncXSForm.mainDialog.Close();
            }
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Pumps the message queue once after the key-in so the form's pending events have run
        /// before MainForm is returned.
        /// </summary>
        private static SyncXSForm Show()
        {
            AddInHost.Keyin("SYNCXS SHOW");
            Application.DoEvents();
            return SyncXSAddIn.MainForm;
        }

        /// <summary>
        /// Reads a public or private instance field of the form by name; an unknown name makes
        /// GetField return null, and the chained GetValue then throws NullReferenceException.
        /// </summary>
        private static T Get<T>(SyncXSForm form, string name)
        {
            return (T)typeof(SyncXSForm).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(form);
        }

        private static string[] Items(ListControl list)
        {
            // A CheckedListBox is a ListBox, so it takes the second branch; any other ListControl
            // makes the cast throw InvalidCastException.
            IList items = list is ComboBox c ? (IList)c.Items : ((ListBox)list).Items;
            return items.Cast<object>().Select(o => o.ToString()).ToArray();
        }

        private static string[] Checked(SyncXSForm form)
        {
            // Returns the texts of the checked items, in list order.
            return Get<CheckedListBox>(form, "chlLevels").CheckedItems.Cast<object>().Select(o => o.ToString()).ToArray();
        }

        private static List<string> Process(SyncXSForm form)
        {
            // Clicks Process inside MessageBoxes.Answer; the tests compare the returned list with
            // the message box texts they expect the click to raise.
            return MessageBoxes.Answer(() => Get<Button>(form, "btnProcess").PerformClick());
        }

        private static XElement Model(string name)
        {
            return DesignStore.FindModel(name);
        }

        [Fact]
        public void KeyinShowsCaptionTargetSourceAndLevels()
        {
            // The copy opens with Target active, so the label names Target and the source list
            // holds the placeholder plus the other model, with Source preselected. Label and
            // Utility start out checked.
            SyncXSForm form = Show();

            Assert.True(form.Visible);
            Assert.Equal("Synchronize XS Graphics - v01.00.00", form.Text);
            Assert.Equal("Target", Get<Label>(form, "lblTargetModel").Text);
            Assert.Equal(new[] { "<Select>", "Source" }, Items(form.cboSourceModel));
            Assert.Equal("Source", form.cboSourceModel.Text);
            Assert.Equal(new[] { "Default", "Ditch", "Label", "Utility" }, Items(Get<CheckedListBox>(form, "chlLevels")));
            Assert.Equal(new[] { "Label", "Utility" }, Checked(form));
        }

        [Fact]
        public void NoSourceOrNoLevelStops()
        {
            SyncXSForm form = Show();
            // Index 0 is the "<Select>" placeholder, so Process must stop at the source check.
            form.cboSourceModel.SelectedIndex = 0;
            Assert.Equal(new[] { "Please select a Source Model" }, Process(form));
            form.cboSourceModel.SelectedIndex = 1;
            CheckedListBox levels = Get<CheckedListBox>(form, "chlLevels");
            // ToList copies the indices first, because unchecking items changes CheckedIndices
            // while the loop runs.
            foreach (int i in levels.CheckedIndices.Cast<int>().ToList())
            {
                levels.SetItemChecked(i, false);
            }
            Assert.Equal(new[] { "Please check on at least one level to copy from the Source Model" }, Process(form));
            // Target still holds only its two original elements and no log was written, so both
            // stops happen before any copying.
            Assert.Equal(2, Model("Target").Elements("Element").Count());
            Assert.Empty(Directory.GetFiles(m_dir, "*.log"));
        }

        [Fact]
        public void ProcessCopiesCheckedLevelsKeepingElevationInTargetWindow()
        {
            SyncXSForm form = Show();
            // Checks index 1, Ditch, on top of the preselected Label and Utility.
            Get<CheckedListBox>(form, "chlLevels").SetItemChecked(1, true);

            List<string> messages = Process(form);
            // Writes the store to disk so the design file can be reloaded and inspected below.
            DesignStore.Save();

            Assert.Single(messages);
            Assert.StartsWith("3 Elements copied from 2 Sections in ", messages[0]);
            Assert.EndsWith("Log file written to " + m_dir, messages[0]);
            XElement target = XDocument.Load(Design).Root.Elements("Model").Single(m => (string)m.Attribute("name") == "Target");
            // Skip(2) passes over Target's two original elements. The copies are keyed by type,
            // and ToDictionary would throw if two copies shared one.
            Dictionary<string, XElement> copied = target.Elements("Element").Skip(2).ToDictionary(e => (string)e.Attribute("type"));
            Assert.Equal(new[] { "Line", "Shape", "Text" }, copied.Keys.OrderBy(k => k));
            Assert.Equal("2020,600,0 2030,580,0", (string)copied["Line"].Attribute("points"));
            // Text at offset 5, elevation 105 in the source window (scale 10) keeps both in the target window (scale 5).
            Assert.Equal("2035,875,0", (string)copied["Text"].Attribute("origin"));
            Assert.Equal("2029,824,0 2031,824,0 2031,826,0 2029,826,0", (string)copied["Shape"].Attribute("points"));
            // The copies carry ids 10, 11 and 12, compared after sorting so their stored order
            // does not matter.
            Assert.Equal(new[] { 10L, 11L, 12L }, target.Elements("Element").Skip(2).Select(e => (long)e.Attribute("id")).OrderBy(i => i));
            // The log file name carries the current date in yyyyMMdd form.
            string log = File.ReadAllText(Path.Combine(m_dir, "Bentley.SyncXS_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
            Assert.Contains("Discovered 3 Cross Sections in the Source Model", log);
            Assert.Contains("Source XS Window Vertical Scale was different than the Target XS Window", log);
            // Carriage returns are removed so the check holds with either line ending.
            Assert.Contains("300.000\n", log.Replace("\r", ""));
            Assert.Contains("No Target Cross Section matching Source Cross Section", log);
        }

        [Fact]
        public void ModelActivationNewFileAndRangeFields()
        {
            SyncXSForm form = Show();

            // Activating Source swaps the roles. The label shows Source, the source list offers
            // Target, and the levels list holds only Source's levels, none of them checked.
            AddInHost.Keyin("model active Source");
            Assert.Equal("Source", Get<Label>(form, "lblTargetModel").Text);
            Assert.Equal(new[] { "<Select>", "Target" }, Items(form.cboSourceModel));
            Assert.Equal("Target", form.cboSourceModel.Text);
            Assert.Equal(new[] { "Default", "Ditch" }, Items(Get<CheckedListBox>(form, "chlLevels")));
            Assert.Empty(Checked(form));

            // Adds a model to the file on disk and reopens it. The open form's list then includes
            // the new model, and the selection falls back to the placeholder.
            XDocument doc = XDocument.Load(Design);
            doc.Root.Add(new XElement("Model", new XAttribute("name", "Extra")));
            doc.Save(Design);
            DesignStore.Open(Design);
            Assert.Equal(new[] { "<Select>", "Source", "Extra" }, Items(form.cboSourceModel));
            Assert.Equal("<Select>", form.cboSourceModel.Text);

            // The range boxes stay disabled until the expand checkbox is set.
            TextBox horizontal = Get<TextBox>(form, "txtExpandHorizontally");
            Assert.False(horizontal.Enabled);
            Get<CheckBox>(form, "chkExpandSearchRange").Checked = true;
            Assert.True(horizontal.Enabled && Get<TextBox>(form, "txtExpandVertically").Enabled);
            horizontal.Text = "abc";
            // OnLeave is protected, so reflection raises Leave as tabbing away would; the
            // non-numeric text is then replaced by "0".
            typeof(Control).GetMethod("OnLeave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(horizontal, new object[] { EventArgs.Empty });
            Assert.Equal("0", horizontal.Text);
        }

        [Fact]
        public void TextStyleByNameFromActiveAndSetActive()
        {
            // Setting TextStyleName fills the text fields from the "Label" style and also writes
            // the name into the store's ActiveSettings.
            Symbology symbology = new Symbology { TextStyleName = "Label" };
            Assert.Equal("Label", (string)DesignStore.Root.Element("ActiveSettings").Attribute("textStyle"));
            Assert.Equal(new object[] { "3", "Arial", 2.0, 1.5, BE.MsdTextJustification.msdTextJustificationLeftBottom },
                new object[] { symbology.ColorName, symbology.FontName, symbology.TextHeight, symbology.TextWidth, symbology.TextJust });

            // FromActive(true) also reads text settings. ToString lists level, color, line style
            // and weight.
            Symbology active = Symbology.FromActive(true);
            Assert.Equal("LV:Default CO:1 LS:0 LW:2", active.ToString());
            Assert.Equal(2.0, active.TextHeight);

            // SetActive pushes every field into the COM active settings; color "-1" lands as -1.
            new Symbology("Ditch", "-1", "Dashed", "4", "Arial", 3, 2.5, BE.MsdTextJustification.msdTextJustificationRightTop).SetActive();
            BE.Settings settings = SyncXSAddIn.ComApp.ActiveSettings;
            Assert.Equal(new object[] { "Ditch", -1, "Dashed", 4, 3.0, BE.MsdTextJustification.msdTextJustificationRightTop },
                new object[] { settings.Level.Name, settings.Color, settings.LineStyle.Name, settings.LineWeight, settings.TextStyle.Height, settings.TextStyle.Justification });
            // Read from XML without a font, the symbology leaves the active text settings alone.
            Symbology.FromXmlNode(new XmlDocument { InnerXml = "<Sym levelName=\"Label\" />" }.DocumentElement).SetActive();
            Assert.Equal(new object[] { "Label", 3.0, BE.MsdTextJustification.msdTextJustificationRightTop },
                new object[] { settings.Level.Name, settings.TextStyle.Height, settings.TextStyle.Justification });

            // Clearing the name clears the stored active text style, while Clone still carries the
            // color taken from the style.
            symbology.TextStyleName = "";
            Assert.Equal("", (string)DesignStore.Root.Element("ActiveSettings").Attribute("textStyle"));
            Assert.Equal("3", symbology.Clone().ColorName);
        }

        [Fact]
        public void KeyPointsOrderSortAndGuid()
        {
            // AddInOrder inserts by offset, giving b(0), c(5), a(10). ContainsGUID finds "C" for
            // "c", so the match ignores case.
            KeyPoints points = new KeyPoints();
            points.AddInOrder(Point("a", 10, "L", 0));
            points.AddInOrder(Point("b", 0, "L", 0));
            points.AddInOrder(Point("c", 5, "L", 1));
            Assert.Equal("bca", Guids(points));
            Assert.True(points.ContainsGUID("C"));
            Assert.False(points.ContainsGUID("d"));
            // Add appends without ordering, so d(-1) stays last until SortByOffset moves it first.
            points.Add(Point("d", -1, "L", 0));
            points.SortByOffset();
            Assert.Equal("dbca", Guids(points));
        }

        private static KeyPoint Point(string guid, double offset, string side, int priority)
        {
            // Only guid, offset, side and priority matter to these tests; the other arguments are
            // zero or default.
            return new KeyPoint(guid, offset, 0, side, default(BE.Point3d)) { Priority = priority };
        }

        private static string Guids(KeyPoints points)
        {
            return string.Concat(points.Cast<KeyPoint>().Select(p => p.GUID));
        }

        [Theory]
        [InlineData("L", 2, "bxca")]
        [InlineData("L", 1, "bcxa")]
        [InlineData("R", 0, "bxca")]
        [InlineData("R", 1, "bcxa")]
        [InlineData("X", 9, "bcxa")]
        public void AddInOrder_EqualOffsetsWithin0001OrderBySideAndPriority(string side, int priority, string expected)
        {
            // With an offset of 5.0004, x lies within 0.001 of c at 5, so side and priority decide
            // its place against c. With L, priority 2 lands before c and 1 after. With R, 0 lands
            // before and 1 after. X with 9 lands after.
            KeyPoints points = new KeyPoints();
            points.Add(Point("b", 0, "L", 0));
            points.Add(Point("c", 5, "L", 1));
            points.Add(Point("a", 10, "L", 0));
            points.AddInOrder(Point("x", 5.0004, side, priority));
            Assert.Equal(expected, Guids(points));
        }

        [Fact]
        public void Discover_SectionsPerSetElementsByLevelAndRange_StationWithin001()
        {
            // Setting ActiveModel directly makes Source active without a key-in.
            DesignStore.ActiveModel = Model("Source");
            CrossSections sections = new CrossSections();

            // Source yields three sections with Index 0 to 2; the first section's window spans
            // 1000–1070 by 500–700.
            Assert.Equal(3, sections.DiscoverCrossSections(new List<string> { "Ditch", "Label" }, 0, 0));
            Assert.Equal(new[] { 0, 1, 2 }, sections.Cast<CrossSectionData>().Select(s => s.Index));
            Assert.Equal(new double[] { 1000, 500, 1070, 700 }, new[] { sections[0].Range.Low.X, sections[0].Range.Low.Y, sections[0].Range.High.X, sections[0].Range.High.Y });
            // The cell (a Ditch sub-element) reaches past the window; the shape is on Utility.
            Assert.Equal(new long[] { 1 }, sections[0].ElementList.Select(e => e.Element.ID));
            XSElementData text = sections[1].ElementList.Single();
            Assert.Equal(new[] { 3.0, 5, 105 }, new[] { text.Element.ID, text.Offset, text.Elevation });
            Assert.Equal(new long[] { 7 }, sections[2].ElementList.Select(e => e.Element.ID));

            // Widening by 10 in the first range argument brings element 4 into section 0 beside
            // element 1.
            sections.DiscoverCrossSections(new List<string> { "Ditch" }, 10, 0);
            Assert.Equal(new long[] { 1, 4 }, sections[0].ElementList.Select(e => e.Element.ID));
            // A null level list still finds the sections but gives each an empty element list.
            sections.DiscoverCrossSections(null, 0, 0);
            Assert.All(sections.Cast<CrossSectionData>(), s => Assert.Empty(s.ElementList));

            // Looking up by station allows 0.01, so 200.009 returns section 1 and 200.02 returns
            // null.
            Assert.Same(sections[1], sections[200.009]);
            Assert.Null(sections[200.02]);
        }

        [Theory]
        [InlineData("ByLevel", -1)]
        [InlineData("7", 7)]
        [InlineData("300", 1)]
        [InlineData("red", 1)]
        public void ColorAndWeight_ByLevelNumberOrActiveFallBack(string name, int expected)
        {
            // "ByLevel" maps to -1, and "7" stays 7. "300" and "red" fall back to the active color
            // 1, and for line weight to the active weight 2.
            Assert.Equal(expected, new Symbology("", name, "", "").Color());
            Assert.Equal(expected == 1 ? 2 : expected, new Symbology("", "", "", name).LineWeight());
        }

        [Fact]
        public void LevelLineStyleFont_FallBackToActive()
        {
            // An unknown or empty level name falls back to the active Default level. An unknown
            // line style yields one named "0".
            Assert.Equal(new[] { "Ditch", "Default", "Default" }, new[] { "Ditch", "Nope", "" }.Select(n => new Symbology(n, "", "", "").Level().Name));
            Assert.Equal(new[] { "ByLevel", "Dashed", "0" }, new[] { "ByLevel", "Dashed", "Nope" }.Select(n => new Symbology("", "", n, "").LineStyle().Name));
            Symbology font = new Symbology("", "", "", "", "Simplex", 1, 1, BE.MsdTextJustification.msdTextJustificationCenterCenter);
            // A font missing from the design falls back to the active Arial.
            Assert.Equal("Arial", font.Font().Name);
        }

        [Fact]
        public void FromElementAndSetToElement()
        {
            DesignStore.ActiveModel = Model("Source");
            // In scan order the first element is the line and the third is the text.
            BE.ElementEnumerator elements = SyncXSAddIn.ComApp.ActiveModelReference.Scan(new BE.ElementScanCriteria());
            elements.MoveNext();
            BE.Element line = elements.Current;
            elements.MoveNext();
            elements.MoveNext();
            BE.Element text = elements.Current;

            // FromElement(text, true) also reads text properties.
            Symbology fromText = Symbology.FromElement(text, true);
            // The text has no style of its own: the active text style's values are taken.
            Assert.Equal(new object[] { "LV:Label CO:0 LS:0 LW:0", "Arial", 1.0 }, new object[] { fromText.ToString(), fromText.FontName, fromText.TextHeight });

            Symbology symbology = new Symbology("Utility", "5", "Dashed", "ByLevel");
            // SetToElement returns 0 for the line and 1 for the text.
            Assert.Equal(0, symbology.SetToElement(ref line));
            Assert.Equal("LV:Utility CO:5 LS:Dashed LW:ByLevel", Symbology.FromElement(line, false).ToString());
            Assert.Equal(1, symbology.SetToElement(ref text));
            Assert.Equal("Ditch", (string)DesignStore.FindElement(1).Attribute("level"));
        }

        [Fact]
        public void XmlRoundTrip_KeepsFieldsWithTwoDecimals_TextStyleNameReadsStyle()
        {
            XmlDocument doc = new XmlDocument();
            Symbology text = new Symbology("Ditch", "-1", "Dashed", "3", "Arial", 2.456, 1, BE.MsdTextJustification.msdTextJustificationRightBottom);
            // Round trip: height 2.456 comes back as 2.46, and color "-1" reads back as ByLevel.
            XmlNode node = text.AsXmlNode("Sym", ref doc);
            Symbology back = Symbology.FromXmlNode(node);
            Assert.Equal(new object[] { "LV:Ditch CO:ByLevel LS:Dashed LW:3", "Arial", 2.46, 1.0, BE.MsdTextJustification.msdTextJustificationRightBottom },
                new object[] { back.ToString(), back.FontName, back.TextHeight, back.TextWidth, back.TextJust });

            // A symbology built without font data writes no textStyle attribute.
            Assert.Null(new Symbology("A", "1", "0", "0").AsXmlNode("Sym", ref doc).Attributes["textStyle"]);
            // Once the node names the Label style, FromXmlNode takes color, height and
            // justification from that style instead of the node; a null node gives null.
            node.Attributes["textStyle"].Value = "Label";
            Symbology styled = Symbology.FromXmlNode(node);
            Assert.Equal(new object[] { "3", 2.0, BE.MsdTextJustification.msdTextJustificationLeftBottom }, new object[] { styled.ColorName, styled.TextHeight, styled.TextJust });
            Assert.Null(Symbology.FromXmlNode(null));
        }
    }
}
