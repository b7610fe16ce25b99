/*
 * Tests COGToolScanner and ModelInstances against plant.xml, opened fresh for every test by
 * COGHost.Open. The design file is XML, so what a commit wrote is read back with LINQ to XML;
 * SavedGuids maps each instance id to the GUID property saved for it. Constructing a scanner
 * stamps GUIDs and commits them to the file, so some tests need only the constructor.
 * ModelInstances is filled for given classes and then answers lookups by instance id, GUID,
 * relationship and named index. GetReferences is filtered by the extender's static inclusive and
 * exclusive class lists, which a test fills and then clears in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bentley;
using Bentley.EC.Persistence;
using Bentley.ECObjects.Instance;
using Bentley.ECSystem;
using Bentley.ECSystem.Repository;
using Bentley.ECSystem.Session;
using Bentley.OpenPlant.PS;
using HostStandIn;
using Xunit;
using Extender = Bentley.OpenPlant.PS.COGToolECClassExtender.COGToolECClassExtender;

namespace Tests.COGTool
{
    /// <summary>
    /// Shares the host collection because the design store, console and environment variables are
    /// process-wide.
    /// </summary>
    [Collection("Host")]
    public unsafe class ScannerTests
    {
        private readonly string m_dir = COGHost.Open("plant.xml");

        /// <summary>
        /// Tracks whatever design is open; after the second Open in
        /// ModelInstancesPopulatesAndLooksUp it names cog.xml.
        /// </summary>
        private string FileName
        {
            get { return DesignStore.FileName; }
        }

        /// <summary>
        /// Looks the element up by id in the active model and asks the scanner for its root
        /// instance; a null class name is passed through unchanged.
        /// </summary>
        private static IECInstance Root(COGToolScanner scanner, long elementId, string className)
        {
            return scanner.GetRootInstance(Module1.mdlElmdscr_getByElementId(Module1.mdlModelRef_getActive(), elementId), className);
        }

        private ModelInstances Populated()
        {
            // Loads EQUIPMENT and NOZZLE instances, which later lookups and relationships depend
            // on.
            ModelInstances model = new ModelInstances(Module1.mdlModelRef_getActive(), new List<string> { "EQUIPMENT", "NOZZLE" }, 1);
            model.Populate(FileName, new Progress());
            return model;
        }

        // The GUID of each instance as the saved design file holds it.
        private Dictionary<string, string> SavedGuids()
        {
            // ToDictionary throws on a repeated instance id; instances without a GUID property map
            // to null.
            return XDocument.Load(FileName).Descendants("ECInstance").ToDictionary(i => (string)i.Attribute("id"),
                i => i.Elements("Property").Where(p => (string)p.Attribute("name") == "GUID").Select(p => (string)p.Attribute("value")).FirstOrDefault());
        }

        [Fact]
        public void ScannerStampsAndFindsEachInstanceByItsNewGuid()
        {
            COGToolScanner scanner = new COGToolScanner(FileName, new Progress(), null);
            // Six instances are expected to be stamped, one for each element id checked below.
            Assert.Equal(6, scanner.ScanWorkDgnDeep(Module1.mdlModelRef_getActive(), new Progress()));
            Dictionary<string, string> saved = SavedGuids();
            foreach (long elementId in new long[] { 1, 2, 3, 4, 8, 9 })
            {
                IECInstance instance = Root(scanner, elementId, null);
                // NotNull shows the GUID reached the saved file, not only the in-memory instance.
                Assert.NotNull(saved[instance.InstanceId]);
                Assert.Equal(saved[instance.InstanceId], instance["GUID"].StringValue);
            }
        }

        [Fact]
        public void RegisterInstance_SkipsPlantAreaAndDocumentAndCommitsTheRestToTheFile()
        {
            // Only the constructor runs; the check below reads what it committed.
            new COGToolScanner(FileName, new Progress(), null);
            Dictionary<string, string> saved = SavedGuids();
            // area1, doc1 and app1 are expected to keep no GUID; both sides are sorted so their
            // order does not matter.
            Assert.Equal(new[] { "area1", "doc1", "app1" }.OrderBy(s => s), saved.Where(g => g.Value == null).Select(g => g.Key).OrderBy(s => s));
            // Six distinct values means every stamped GUID is different.
            Assert.Equal(6, saved.Values.Where(g => g != null).Distinct().Count());
        }

        [Fact]
        public void Populate_ThrowsOnARepeatedInstanceId()
        {
            // The copy is deep and gets element id 11, but its instance data keeps the nozzle's
            // instance id, so two elements carry one instance id.
            XElement nozzle = DesignStore.FindElement(2);
            XElement copy = new XElement(nozzle);
            copy.SetAttributeValue("id", 11);
            nozzle.AddAfterSelf(copy);
            Assert.Throws<ArgumentException>(() => new COGToolScanner(FileName, new Progress(), null));
        }

        [Fact]
        public void ModelInstancesPopulatesAndLooksUp()
        {
            ModelInstances model = Populated();
            IECInstance eq1 = model.InstanceFromInstanceId("eq1");
            Assert.Equal("P-101", eq1["NAME"].StringValue);
            // Same, not Equal: the GUID lookup must return the very object the id lookup gave.
            Assert.Same(eq1, model.InstanceFromGlobalId(eq1["GUID"].StringValue));
            Assert.Equal("nz1", model.GetReference(eq1, "HAS_NOZZLE").InstanceId);
            Assert.Equal(new[] { "eq1", "eq2" }, model.GetInstances("EQUIPMENT").Select(i => i.InstanceId));

            // Relationships are loaded in a separate step; five are expected.
            model.PopulateRel(FileName, new Progress());
            Assert.Equal(5, model.GetRelationShipInstancesArray().Count);

            string json = null;
            // Equipment comes back through the query-name overload, with "Empty" as the name.
            ArrayList equipment = model.Populate(FileName, "Empty", ref json, 0);
            Assert.Equal(new[] { "eq1", "eq2" }, equipment.Cast<IECInstance>().Select(i => i.InstanceId));

            // A model without the plant schema populates nothing.
            COGHost.Open("cog.xml");
            // After reopening, FileName and the active model refer to cog.xml, which lacks the
            // plant schema.
            model = new ModelInstances(Module1.mdlModelRef_getActive(), new List<string> { "EQUIPMENT" }, 1);
            model.Populate(FileName, new Progress());
            Assert.Empty(model.GetInstances("EQUIPMENT"));
        }

        [Fact]
        public void Populate_ReadsAQueryFileGivenByFullPath()
        {
            // The query folder is set to this test's copy of the data folder.
            Environment.SetEnvironmentVariable("OPM_COGTool_QUERYPATH", m_dir);
            string queryFile = Path.Combine(m_dir, "equipment.ecquery.xml");
            string json = null;
            ArrayList found = new ModelInstances(Module1.mdlModelRef_getActive(), "EQUIPMENT", 0).Populate(FileName, queryFile, ref json, 1);
            Assert.Equal(new[] { "eq1", "eq2" }, found.Cast<IECInstance>().Select(i => i.InstanceId));
            // The query file's text is handed back unchanged through json.
            Assert.Equal(File.ReadAllText(queryFile), json);
            // By query name the folder must carry a drive; without one no query is run.
            Assert.Null(new ModelInstances(Module1.mdlModelRef_getActive(), "EQUIPMENT", 0).Populate(FileName, "equipment", ref json, 0));
        }

        [Theory]
        [InlineData(CARDNALITY.MANY, "", "", "nz1 nz2")]
        [InlineData(CARDNALITY.MANY, "", "EQUIPMENT_HAS_NOZZLE", "")]
        [InlineData(CARDNALITY.ONE, "", "", "")]
        [InlineData(CARDNALITY.ONE, "EQUIPMENT_HAS_NOZZLE", "", "nz1")]
        public void GetReferences_KeepsTargetsByCardinalityAndClassLists(CARDNALITY car, string inclusive, string exclusive, string expected)
        {
            ModelInstances model = Populated();
            // RemoveEmptyEntries turns "" into no entries, so empty inline data leaves the list
            // unchanged.
            Extender.InclusiveClasses.AddRange(inclusive.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            Extender.ExclusiveClasses.AddRange(exclusive.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            try
            {
                List<IECInstance> references = model.GetReferences(model.InstanceFromInstanceId("eq1"), "HAS_NOZZLE", true, car);
                Assert.Equal(expected, string.Join(" ", references.Select(r => r.InstanceId)));
            }
            finally
            {
                // The lists are static, so they are cleared in finally to keep a failing row from
                // affecting later tests.
                Extender.InclusiveClasses.Clear();
                Extender.ExclusiveClasses.Clear();
            }
        }

        [Fact]
        public void GetNamedIndexMulti_KeepsEveryReferrer()
        {
            ModelInstances model = Populated();
            // doc1 is referenced by both eq1 and eq2: the multi index keeps both, while the single
            // index is expected to hold eq2, the later one.
            Assert.Equal(new[] { "eq1", "eq2" }, model.GetNamedIndexMulti("docs", "EQUIPMENT", "HAS_DOCUMENT", CARDNALITY.MANY)["doc1"].Select(i => i.InstanceId));
            Assert.Equal("eq2", model.GetNamedIndex("doc", "EQUIPMENT", "HAS_DOCUMENT", CARDNALITY.MANY)["doc1"].InstanceId);
        }

        [Fact]
        public void CopyInstanceData_CopiesMappedApplicationPropertiesByType()
        {
            COGToolScanner scanner = new COGToolScanner(FileName, new Progress(), null);
            // Element 9 holds the generic component whose application properties are copied.
            IECInstance navigator = Root(scanner, 9, "GENERIC_COMPONENT");
            // Maps source property names to target names. The expected result shows the last three
            // pairs produce no value: DIAMETER, ADDITIONAL and NO_SUITABLE_MAP stay null.
            Dictionary<string, string> map = new Dictionary<string, string>
            {
                { "P_DESC", "DESCRIPTION" }, { "P_LEN", "LENGTH" }, { "P_NUM", "NUMBER" }, { "P_BAD", "DIAMETER" }, { "P_ADD", "ADDITIONAL" }, { "P_NSM", "NO_SUITABLE_MAP" }
            };
            IECInstance valve = scanner.CopyInstanceData(navigator.ClassDefinition.Schema, navigator, "VALVE", map);
            Assert.Equal(new[] { "GUID", "NAME", "EC_CLASS_NAME", "DESCRIPTION", "LENGTH", "NUMBER" }, valve.Where(v => v.StringValue != null).Select(v => v.Property.Name));
            Assert.Equal(navigator["GUID"].StringValue, valve["GUID"].StringValue);
            // Values keep their types: LENGTH as the double 2.5 and NUMBER as the int 7.
            Assert.Equal(new object[] { "N-1", "VALVE", "desc", 2.5, 7 }, new object[] { valve["NAME"].StringValue, valve["EC_CLASS_NAME"].StringValue, valve["DESCRIPTION"].StringValue, valve["LENGTH"].DoubleValue, valve["NUMBER"].IntValue });
        }

        [Fact]
        public void DeleteNonOPRelations_RemovesOnlyOtherSchemasRelationshipsOnCommit()
        {
            COGToolScanner scanner = new COGToolScanner(FileName, new Progress(), null);
            ChangeSet changeSet = new ChangeSet(true);
            // Deletions go into the change set only; the file changes at CommitChangeSet below.
            scanner.DeleteNonOPRelations(Root(scanner, 1, null).GetRelationshipInstances(), changeSet);

            ConnectionInfo info = new ConnectionInfo(1);
            // AllowEditing Yes opens the connection for writing, which the commit needs.
            info.Fields[0] = new ConnectionFieldInfo("AllowEditing", "Yes");
            IExtendedParameters parameters = ExtendedParameters.Create();
            Bentley.DGNECPlugin.DgnECConnectionOptions.SetOptions(parameters, new Bentley.DGNECPlugin.DgnECConnectionOptions(info));
            RepositoryConnection connection = RepositoryConnectionServiceFactory.GetService().Open(SessionManager.CreateSession(), Bentley.DGNECPlugin.Constants.PluginID, FileName, null, parameters);
            PersistenceServiceFactory.GetService().CommitChangeSet(connection, changeSet);

            // After the commit only these three relationships remain in the file, listed in file
            // order.
            Assert.Equal(new[] { "EQUIPMENT_HAS_DOCUMENT eq2", "AREA_HAS_EQUIPMENT area1", "COMPONENT_HAS_APPLICATION_PROPERTIES gc1" },
                XDocument.Load(FileName).Descendants("ECRelationship").Select(r => (string)r.Attribute("class") + " " + (string)r.Attribute("source")));
        }
    }
}
