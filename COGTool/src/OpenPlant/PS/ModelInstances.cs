/*
 * Reads plant EC instances out of a DGN file through a repository connection and indexes them for
 * later lookup. Populate(file, progress) opens a connection, runs the query built by GetECQuery,
 * and passes each result to RegisterInstance. RegisterInstance records each instance by its
 * instance id and by a freshly generated GUID, and writes that GUID back through a change set that
 * is committed once at the end. Lookup methods (InstanceFromInstanceId, InstanceFromGlobalId,
 * GetReference, GetNamedIndex, GetNamedIndexMulti) read these maps, so they only see instances
 * registered earlier. PopulateRel collects relationship instances separately, and the ArrayList
 * overload of Populate runs a query read from an XML file and returns its results without
 * registering them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;

using Bentley.MicroStation;
using DGNECPlugin = Bentley.DGNECPlugin;
using Bentley.ECObjects.XMLSerialization;
using Bentley.Serialization;

using Bentley.EC.Persistence;
using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects;

using Bentley.ECSystem;
using Bentley.ECSystem.Session;
using Bentley.ECSystem.Repository;
using Bentley.Collections;

using Bentley.ECXAttributes;
using Bentley.Ustn;
using System.Xml.Serialization;
using System.IO;
using Bentley.Internal.MicroStation.Elements;
using Bentley.Interop.MicroStationDGN;

namespace Bentley.OpenPlant.PS
{
    public partial class ModelInstances
    {
        // Members
        unsafe DgnModelRef* m_pModelRef;

        /// <summary>
        /// Keys are the GUID strings generated in the four-argument RegisterInstance; read by
        /// InstanceFromGlobalId.
        /// </summary>
        private readonly Dictionary<string, IECInstance> m_uidMap = new Dictionary<string, IECInstance>();
        /// <summary>
        /// Keyed by InstanceId; GetReference and InstanceFromInstanceId resolve instances only
        /// through this map.
        /// </summary>
        private readonly Dictionary<string, IECInstance> m_idMap = new Dictionary<string, IECInstance>();

        /// <summary>
        /// Cache of indexes keyed by a caller-chosen name; each index maps a referenced instance's
        /// id to an instance that references it. An index is built once per name and then reused.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, IECInstance>> m_namedIndexMap = new Dictionary< string, Dictionary<string, IECInstance> >();
        /// <summary>
        /// Same as m_namedIndexMap, but each referenced id maps to every referencing instance, in
        /// the order they were found.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<IECInstance> >> m_namedIndexMapMulti = new Dictionary< string, Dictionary<string, List<IECInstance>> >();

        /// <summary>
        /// Class names to search for; null makes GetECQuery search every schema class that has no
        /// base classes.
        /// </summary>
        List<string> m_reqTypenames;
        /// <summary>
        /// Depth of related instances added to the queries; 0 adds none.
        /// </summary>
        uint m_neighborCount;
        /// <summary>
        /// Assigned by GetECQuery on every call, by the ArrayList Populate, and by GetECQueryForRel
        /// only while it is still null.
        /// </summary>
        IECSchema m_schema;
        /// <summary>
        /// Relationship instances appended by PopulateRel and handed out by
        /// GetRelationShipInstancesArray.
        /// </summary>
        List<IECInstance> m_relInstances;

        public unsafe ModelInstances(DgnModelRef* modelRef, List<string> reqTypenames, uint neighborCount)
        {
            m_pModelRef = modelRef;
            m_reqTypenames = reqTypenames;
            m_neighborCount = neighborCount;
            m_relInstances = new List<IECInstance>();
        }

        /// <summary>
        /// A null type name leaves m_reqTypenames null, so the query covers all root classes.
        /// </summary>
        public unsafe ModelInstances(DgnModelRef* modelRef, string reqTypename, uint neighborCount)
        {
            m_pModelRef = modelRef;
            if (null != reqTypename)
                m_reqTypenames = new List<string>() { reqTypename };
            m_neighborCount = neighborCount;
        }

        private ModelInstances()
        { ; }

        /// <summary>
        /// Builds the parameters passed to connectionService.Open: editing allowed, component types
        /// discovered from schemas stored in the file, and provider lookup limited to the DGN EC
        /// plugin.
        /// </summary>
        IExtendedParameters GetExtendedParameters()
        {
            IExtendedParameters extParams;

            // Sized for exactly the two fields set below.
            ConnectionInfo connectionInfo = new ConnectionInfo(2);
            connectionInfo.Fields[0] = new ConnectionFieldInfo("AllowEditing", "Yes");
            connectionInfo.Fields[1] = new ConnectionFieldInfo("DiscoverComponentTypes", "ScanForSchemasStoredInTheFile");
            extParams = ExtendedParameters.Create();

            DGNECPlugin.DgnECRepositoryConnectionProvider connectionProvider = DGNECPlugin.DgnECRepositoryConnectionProvider.GetInstance();
            NamedValueAccessor<ProviderFilter, ProviderFilter>.SetIn
                (extParams, new ProviderFilter(true, new string[] { "Bentley.DGNECPlugin" }));

            // Construct options to specify how to search for elements.
            DGNECPlugin.DgnECConnectionOptions connectionOptions = new DGNECPlugin.DgnECConnectionOptions(connectionInfo);
            // Stores the options inside extParams, so the connection opened with these parameters
            // picks them up.
            DGNECPlugin.DgnECConnectionOptions.SetOptions(extParams, connectionOptions);

            return extParams;
        }

        /// <summary>
        /// Locates the schema from the active model's cache rather than from m_pModelRef, then adds
        /// either the requested classes or all root classes as search classes.
        /// </summary>
        public unsafe ECQuery GetECQuery(RepositoryConnection connection)
        {
            ECQuery query = new ECQuery();
            {
                // Put very simple example here by operating on the WHOLE model
                DgnModelRef* modelRef = Module1.mdlModelRef_getActive();
                DgnCache* cache = Module1.mdlModelRef_getCache(modelRef);
                // Overwrites m_schema on every call, replacing any schema set earlier, for example
                // by the ArrayList Populate.
                m_schema = Bentley.ECXAttributes.ECXAttributes.LocateSchema(new IntPtr(cache), true, "Bentley_Plant", 6, 0, SchemaMatchType.Latest);
                if (null != m_schema)
                {
                    if (null != m_reqTypenames)
                    {
                        foreach (string typename in m_reqTypenames)
                        {
                            // Each requested name is resolved against the located schema.
                            query.AddSearchClass(m_schema.GetClass(typename), true); // search for specific classes
                        }
                    }
                    else
                    {
                        // With no requested names only root classes are added; for a schema with
                        // class A and a class B derived from A, only A is added.
                        IECClass[] classes = m_schema.GetClasses();
                        if (null != classes)
                        {
                            for (int i = 0; i < classes.Length; ++i)
                            {
                                IECClass eclass = classes[i];
                                if (!eclass.HasBaseClasses)
                                    query.AddSearchClass(eclass, true);
                            }
                        }
                    }
                }
            }

            // Selecting all properties makes each returned instance carry its property values.
            query.SelectClause.SelectAllProperties = true;

            // Also, add the neighbors as well
            // A neighborCount of 0 leaves related instances out; otherwise they are selected up to
            // that depth.
            if (m_neighborCount > 0)
                QueryHelper.SelectAllRelatedInstances(query, connection, true, (int)m_neighborCount);

            return query;
        }

        // This would be our abstract ECInstanceList
        public unsafe System.Collections.ArrayList Populate(string pDgnFileName, string name, ref string jsonData, int fromFile)
        {
            System.Collections.ArrayList resultArray = new System.Collections.ArrayList();
            ECSession ecSession = SessionManager.CreateSession();
            RepositoryConnectionService connectionService = RepositoryConnectionServiceFactory.GetService();
            DGNECPlugin.DgnECConnectionOptions connectionOptions = new DGNECPlugin.DgnECConnectionOptions();
            connectionOptions.DiscoverComponentTypes = DGNECPlugin.DiscoverComponentTypesOptions.ScanForSchemasStoredInTheFile;
            // Open the connection to the file.
            RepositoryConnection repository = connectionService.Open(ecSession, DGNECPlugin.Constants.PluginID, pDgnFileName, null, GetExtendedParameters());
            // Sets m_schema from a schema located by name, independent of the file's cache.
            m_schema = Bentley.ECObjects.ECObjects.LocateSchema("OpenPlant_3D.01.04", SchemaMatchType.LatestReadCompatible, null, null);

            ECQuery ecQuery = null;
            // The comparison is case-sensitive, so only the exact text "Empty" selects the
            // equipment query.
            if (name.Equals("Empty"))
            {
                ecQuery = GetECQueryForEquipment(repository);
                if (null == ecQuery) { connectionService.Close(repository); return null; }
            }
            else
            {
                // With fromFile 0, name is a query name and gets the suffix, then the configured
                // folder is prefixed. For example "Pumps" with folder "C:\q\" becomes
                // "C:\q\Pumps.ecquery.xml". The folder is concatenated with no separator added. A
                // nonzero fromFile uses name as the full path unchanged.
                if (0 == fromFile)
                    name = name + ".ecquery.xml";
                try
                {
                    string path = Internal.MicroStation.Interop.MdlConfigVar.GetExpandedConfigVar("OPM_COGTool_QUERYPATH");
                    if (string.IsNullOrEmpty(path))
                    {
                        MessageBox.Show("Error! Undefined config variable OPM_COGTool_QUERYPATH", "Error");
                        connectionService.Close(repository);
                        return null;
                    }
                    // With fromFile 0 the folder must contain a drive separator to be used;
                    // otherwise ecQuery stays null and no query is run.
                    if (path.Contains(@":\") || 0 != fromFile)
                    {
                        if ( !string.IsNullOrEmpty(path) && 0 == fromFile)
                            name = path + name;
                        FileStream fs = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read);
                        StreamReader reader = new StreamReader(name);
                        // jsonData receives the whole file text through a separate reader, while
                        // the XML is parsed from the FileStream.
                        jsonData = reader.ReadToEnd();
                        XmlTextReader xmlReader = new XmlTextReader(fs);
                        IExtendedParameters extendedParameters = ExtendedParameters.Create();
                        // Supplies the repository's schema context so the deserializer can resolve
                        // the class names the query XML refers to.
                        NamedValueAccessor<QueryDeserializationSchemaContext, object>.SetIn(extendedParameters, PersistenceServiceFactory.GetService().GetSchemaContext(repository));
                        // The cast to ECQuery happens inside the try, so a file that deserializes
                        // to another type lands in the catch below.
                        ecQuery = (ECQuery)DynamicXmlSerializer.Deserialize(xmlReader, extendedParameters);
                        xmlReader.Close();
                        reader.Close();
                    }
                }
                catch (System.Exception e)
                {
                    // Every exception in the try is reported as a missing file, with the exception
                    // message as the caption, including parse and cast errors.
                    MessageBox.Show("Error! Query file " + name + " not found.", e.Message);
                    connectionService.Close(repository);
                    return null;
                }
                // Reached with a null query when fromFile is 0 and the folder has no drive
                // separator.
                if (null == ecQuery) { connectionService.Close(repository); return null; }
            }
            QueryResults results = PersistenceServiceFactory.GetService().ExecuteQuery(repository, ecQuery, 1);

            // Enumerates results across all pages, not just the first.
            foreach (IECInstance eci in results.ElementsInAllPages)
            {
                resultArray.Add(eci);
            }

            // Results are disposed before the connection they came from is closed.
            results.Dispose();
            connectionService.Close(repository);
            return resultArray;
        }

        /// <summary>
        /// Reports progress as 0, 0.1 and 0.2 for setup, then spreads 0.2 to 1.0 over the results,
        /// and finally reports 1.
        /// </summary>
        public void Populate(string pDgnFileName, Progress progress)
        {
            progress.ReportProgressStage(0);

            RepositoryConnection rc = null;
            RepositoryConnectionService connectionService = null;
            try
            {
                // Build the session
                ECSession ecSession = SessionManager.CreateSession();
                connectionService = RepositoryConnectionServiceFactory.GetService();
                // An open failure is logged and rethrown, leaving progress at 0.
                rc = connectionService.Open(ecSession, DGNECPlugin.Constants.PluginID, pDgnFileName, null, GetExtendedParameters());
            } catch (System.Exception ex) {
                COGToolLogger.Error("Failed to read schema of input file: ", ex.Message);
                throw;
            }
    
            progress.ReportProgressStage(0.1);

            ECQuery search = GetECQuery(rc);

            PersistenceService service = PersistenceServiceFactory.GetService();
            QueryResults results = service.ExecuteQuery(rc, search, 1);

            // Read after GetECQuery, which assigns m_schema; without a Bentley_Plant schema it is
            // null.
            IECClass ifcRoot = GetECClass("TAGGED_ITEM");

            progress.ReportProgressStage(0.2);

            int resultCount = results.Count;
            int iResult = 0;
            // Collects the GUID writes made by RegisterInstance; they are committed once after the
            // loop.
            ChangeSet changeSet = new ChangeSet(true);//Persist now
            foreach (IECInstance ecInstance in results.ElementsInAllPages)
            {
                // Reported before the increment. With 50 results, the 26th instance (iResult 25)
                // reports 25/50*0.8+0.2 = 0.6, and the last reports 0.984 before the final 1. With
                // no results the loop body never runs, so nothing divides by zero.
                progress.ReportProgressStage((double)iResult / resultCount * 0.8 + 0.2);
                iResult++;
                // RegisterInstance throws on a duplicate instance id, which ends the loop before
                // the commit.
                RegisterInstance(ecInstance, ifcRoot, changeSet, rc);
            }
            // Writes the GUIDs set on the instances back to the file through the open connection.
            service.CommitChangeSet(rc, changeSet);

            results.Dispose();
            changeSet.Dispose();
            connectionService.Close(rc);

            progress.ReportProgressStage(1);
        }

        /// <summary>
        /// Each call appends the relationship instances found in the file to m_relInstances, so
        /// calling it twice stores every relationship twice.
        /// </summary>
        public void PopulateRel(string pDgnFileName, Progress progress)
        {
            progress.ReportProgressStage(0);
            ECSession ecSession = SessionManager.CreateSession();
            RepositoryConnectionService connectionService = RepositoryConnectionServiceFactory.GetService();
            RepositoryConnection rc = connectionService.Open(ecSession, DGNECPlugin.Constants.PluginID, pDgnFileName, null, GetExtendedParameters());

            progress.ReportProgressStage(0.1);

            PersistenceService service = PersistenceServiceFactory.GetService();
            progress.ReportProgressStage(0.2);
            // Uses the schema already in m_schema if one was located earlier.
            ECQuery search = GetECQueryForRel(rc);
            QueryResults results = service.ExecuteQuery(rc, search, 1);

            foreach (IECInstance ecInstance in results.ElementsInAllPages)
            {
                m_relInstances.Add(ecInstance);
            }

            results.Dispose();

            connectionService.Close(rc);

            progress.ReportProgressStage(1);
        }

        /// <summary>
        /// Returns the target of the first relationship whose source is this instance and whose
        /// class name contains "_" + relname. Because the check is a substring match, "OWNS"
        /// matches both "X_OWNS" and "X_OWNS_Y". The target is resolved through m_idMap, so the
        /// result is null when the target was never registered.
        /// </summary>
        public IECInstance GetReference(IECInstance ecInstance, string relname)
        {
            string relname2 = "_" + relname;
            foreach (IECRelationshipInstance rel in ecInstance.GetRelationshipInstances())
            {
                if (ecInstance.InstanceId == rel.Source.InstanceId
                    && -1 != rel.ClassDefinition.Name.IndexOf(relname2))
                {
                    return InstanceFromInstanceId(rel.Target.InstanceId);
                }
            }
            return null;
        }

        /// <summary>
        /// Collects targets of outgoing relationships whose class name contains "_" + relname.
        /// Unlike GetReference, it returns rel.Target directly instead of looking it up in m_idMap.
        /// When wantempty is false the list stays null, so only the ONE branch can return a
        /// non-null result.
        /// </summary>
        public List<IECInstance> GetReferences(IECInstance ecInstance, string relname, bool wantempty, CARDNALITY car)
        {
            List<IECInstance> list;
            if (wantempty)
                list = new List<IECInstance>();
            else
                list = null;
            string relname2 = "_" + relname;
            foreach (IECRelationshipInstance rel in ecInstance.GetRelationshipInstances())
            {
                if (ecInstance.InstanceId == rel.Source.InstanceId
                    && -1 != rel.ClassDefinition.Name.IndexOf(relname2))
                {
                    // For ONE, returns a one-element list holding the target of the first matching
                    // relationship whose class name is in InclusiveClasses. Matches not in that
                    // list are skipped, and if none qualify the empty or null list is returned.
                    if (CARDNALITY.ONE == car)
                    {
                        foreach (string cls in COGToolECClassExtender.COGToolECClassExtender.InclusiveClasses)
                            if (cls == rel.ClassDefinition.Name)
                                return new List<IECInstance> { rel.Target };
                        continue;
                    }
                    else
                    {
                        // For any other cardinality, a matching relationship is dropped if its
                        // class name appears in ExclusiveClasses.
                        bool excluded = false;
                        foreach (string cls in COGToolECClassExtender.COGToolECClassExtender.ExclusiveClasses)
                            if (cls == rel.ClassDefinition.Name)
                                excluded = true;
                        if (excluded)
                            continue;
                    }
                    if(list!=null) list.Add(rel.Target);
                }
            }
            return list;
        }

        /// <summary>
        /// Records the instance by id only; it neither generates a GUID nor writes to the instance.
        /// </summary>
        public void RegisterInstance(IECInstance ecInstance, IECClass ifcRoot, RepositoryConnection connection)
        {
            if (null != ecInstance)
            {
                // Dictionary.Add throws ArgumentException if the same InstanceId is registered
                // twice; a null instance is ignored.
                m_idMap.Add(ecInstance.InstanceId, ecInstance);
            }
        }

        public void RegisterInstance(IECInstance ecInstance, IECClass ifcRoot, ChangeSet changeSet, RepositoryConnection connection)
        {
            if (null != ecInstance)
            {
                m_idMap.Add(ecInstance.InstanceId, ecInstance);

                // Now, GUID is immediately put on DgnECInstance
                {
                    string instClass, id;
                    // A new GUID is generated on each registration, so an instance's global id
                    // differs from one run to the next.
                    id = Guid.NewGuid().ToString();

                    instClass = ecInstance.ClassDefinition.Name;
                    // PLANT_AREA and DOCUMENT instances get no GUID written to them, yet still
                    // receive an m_uidMap entry below. They can therefore be found by global id
                    // only within this object.
                    if (!instClass.Equals("PLANT_AREA") && !instClass.Equals("DOCUMENT"))
                    {
                        ecInstance.SetAsString("GUID", id);
                        changeSet.Add(ecInstance);
                    }

                    m_uidMap[id] = ecInstance;
                }
                
                ICollection<IECRelationshipInstance> ListOfRelationship = ecInstance.GetRelationshipInstances();
            }
        }

        /// <summary>
        /// The first call for a name builds the index. For every instance GetInstances returns for
        /// typeName, each reference from GetReferences maps to that instance. If instances A and B
        /// both reference R, the later one wins, so R maps to B. Later calls with the same name
        /// return the cached index whatever the other arguments are. A null name or typeName
        /// returns null.
        /// </summary>
        public Dictionary<string, IECInstance> GetNamedIndex(string name, string typeName, string refName, CARDNALITY car)
        {
            Dictionary<string, IECInstance> index=null;

            if (null != name && null != typeName)
            {
                m_namedIndexMap.TryGetValue(name, out index);
                if (null == index)
                {
                    index = new Dictionary<string, IECInstance>();
                    m_namedIndexMap[name] = index;

                    List<IECInstance> list = GetInstances(typeName);
                    if (null != list)
                    {
                        // foreach instance...
                        foreach (ECInstance ecInstance in list)
                        {
                            // With wantempty true, GetReferences always returns a list, so this
                            // loop never enumerates null.
                            foreach (ECInstance reference in GetReferences(ecInstance, refName, true, car))
                            {
                                index[reference.InstanceId] = ecInstance;
                            }

                        } // foreach instance
                    } // if list is not null
                }
            }

            return index;
        }

        /// <summary>
        /// Built like GetNamedIndex and cached per name the same way. Here every referencing
        /// instance is kept, so if A and B both reference R, R maps to [A, B].
        /// </summary>
        public Dictionary<string, List<IECInstance>> GetNamedIndexMulti(string name, string typeName, string refName, CARDNALITY car)
        {
            Dictionary<string, List<IECInstance>> index = null;
            List<IECInstance> inner = null;

            if (null != name && null != typeName)
            {
                m_namedIndexMapMulti.TryGetValue(name, out index);
                if (null == index)
                {
                    index = new Dictionary<string, List<IECInstance>>();
                    m_namedIndexMapMulti[name] = index;

                    List<IECInstance> list = GetInstances(typeName);
                    if (null != list)
                    {
                        // foreach instance...
                        foreach (ECInstance ecInstance in list)
                        {
                            foreach (ECInstance reference in GetReferences(ecInstance, refName, true, car))
                            {
                                // TryGetValue sets inner to null when the id has no list yet,
                                // which triggers creation of a new list.
                                index.TryGetValue(reference.InstanceId, out inner);
                                if (null == inner)
                                {
                                    inner = new List<IECInstance>();
                                    index[reference.InstanceId] = inner;
                                }
                                inner.Add(ecInstance);

                            }
                        } // foreach instance
                    } // if list is not null
                }
            }

            return index;
        }

        public IECClass GetECClass(string className)
        {
            // Null until a schema has been located by one of the query builders or by the
            // ArrayList Populate.
            return null == m_schema ? null : m_schema.GetClass(className);
        }

        public IECInstance InstanceFromInstanceId(string ecInstanceId)
        {
            IECInstance ecInstance = null;

            if (null != ecInstanceId)
            {
                // Null ids and unregistered ids both yield null.
                m_idMap.TryGetValue(ecInstanceId, out ecInstance);
            }

            return ecInstance;
        }

        public IECInstance InstanceFromGlobalId(string ifcGlobalId)
        {
            IECInstance ecInstance = null;

            if (null != ifcGlobalId)
            {
                // Looks up the GUIDs generated during registration, not the value stored in the
                // instance's GUID property.
                m_uidMap.TryGetValue(ifcGlobalId, out ecInstance);
            }

            return ecInstance;
        }

        public List<IECInstance> GetRelationShipInstancesArray()
        {
            // Returns the field itself, so later PopulateRel calls also change the list a caller
            // already holds.
            return m_relInstances;
        }

        /// <summary>
        /// Searches every relationship class of the schema, reusing m_schema when one is already
        /// set. Otherwise it locates the schema from the active model's cache, as GetECQuery does.
        /// </summary>
        public unsafe ECQuery GetECQueryForRel(RepositoryConnection connection)
        {
            ECQuery query = new ECQuery();
            {
                // Put very simple example here by operating on the WHOLE model
                if (null == m_schema)
                {
                    DgnModelRef* modelRef = Module1.mdlModelRef_getActive();
                    DgnCache* cache = Module1.mdlModelRef_getCache(modelRef);
                    m_schema = Bentley.ECXAttributes.ECXAttributes.LocateSchema(new IntPtr(cache), true, "Bentley_Plant", 6, 0, SchemaMatchType.Latest);
                }
                if (null != m_schema)
                {
                    IECClass[] classes = m_schema.GetRelationshipClasses();
                    if (null != classes)
                    {
                        for (int i = 0; i < classes.Length; ++i)
                        {
                            IECClass eclass = classes[i];
                            query.AddSearchClass(eclass, true);
                        }
                    }
                }
            }

            query.SelectClause.SelectAllProperties = true;

            // Also, add the neighbors as well
            if (m_neighborCount > 0)
                QueryHelper.SelectAllRelatedInstances(query, connection, true, (int)m_neighborCount);

            return query;
        }
    } // ModelInstances
}
