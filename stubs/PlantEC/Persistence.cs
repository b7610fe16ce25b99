// Stand-in for the EC framework's persistence over the design file: extended parameters,
// sessions, repository connections on a design file (read-only unless editing is allowed; schemas
// stored in the file when asked), queries by class (polymorphic when asked, related instances when
// selected), change sets committed to the file, the query-file reader, and the element EC data
// (schemas stored in the file, instances attached to an element). Format: stubs/README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Bentley.Collections;
using Bentley.DGNECPlugin;
using Bentley.EC.Persistence;
using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.XMLSerialization;
using Bentley.ECSystem;
using Bentley.ECSystem.Repository;
using Bentley.ECSystem.Session;
using HostStandIn;

namespace Bentley.ECSystem
{
    public interface IExtendedParameters
    {
    }

    public static class ExtendedParameters
    {
        public static IExtendedParameters Create()
        {
            return new Parameters();
        }
    }

    internal sealed class Parameters : IExtendedParameters
    {
        internal readonly Dictionary<Type, object> Values = new Dictionary<Type, object>();
    }
}

namespace Bentley.Collections
{
    /// <summary>A value kept in extended parameters under the type TName.</summary>
    public static class NamedValueAccessor<TName, TValue>
    {
        public static void SetIn(IExtendedParameters parameters, TValue value)
        {
            ((Parameters)parameters).Values[typeof(TName)] = value;
        }

        internal static TValue GetFrom(IExtendedParameters parameters)
        {
            object value;
            Parameters values = parameters as Parameters;
            return values != null && values.Values.TryGetValue(typeof(TName), out value) ? (TValue)value : default(TValue);
        }
    }
}

namespace Bentley.ECSystem.Session
{
    public class ECSession
    {
    }

    public static class SessionManager
    {
        public static ECSession CreateSession()
        {
            return new ECSession();
        }
    }
}

namespace Bentley.ECPlugin.Common
{
    public static class ECRepositoryConnectionHelper
    {
        /// <summary>The location of a design file ("" is the open one).</summary>
        public static string BuildLocation(string fileName, string modelName)
        {
            return fileName;
        }
    }
}

namespace Bentley.DGNECPlugin
{
    public static class Constants
    {
        public static readonly string PluginID = "Bentley.DGNECPlugin";
    }

    public enum DiscoverComponentTypesOptions
    {
        ScanForSchemasStoredInTheFile = 1
    }

    public class DgnECRepositoryConnectionProvider
    {
        private static readonly DgnECRepositoryConnectionProvider s_instance = new DgnECRepositoryConnectionProvider();

        public static DgnECRepositoryConnectionProvider GetInstance()
        {
            return s_instance;
        }
    }

    /// <summary>How a connection on a design file works: editing allowed, schemas stored in the file used.</summary>
    public class DgnECConnectionOptions
    {
        internal bool AllowEditing;

        public DgnECConnectionOptions()
        {
        }

        /// <summary>Reads the fields AllowEditing (Yes) and DiscoverComponentTypes.</summary>
        public DgnECConnectionOptions(ConnectionInfo connectionInfo)
        {
            foreach (ConnectionFieldInfo field in connectionInfo.Fields)
            {
                if (field.Name == "AllowEditing")
                {
                    AllowEditing = field.Value == "Yes";
                }
                else if (field.Name == "DiscoverComponentTypes")
                {
                    DiscoverComponentTypes = (DiscoverComponentTypesOptions)Enum.Parse(typeof(DiscoverComponentTypesOptions), field.Value);
                }
            }
        }

        public DiscoverComponentTypesOptions DiscoverComponentTypes { get; set; }

        public static void SetOptions(IExtendedParameters parameters, DgnECConnectionOptions options)
        {
            NamedValueAccessor<DgnECConnectionOptions, DgnECConnectionOptions>.SetIn(parameters, options);
        }
    }
}

namespace Bentley.ECSystem.Repository
{
    public class ConnectionFieldInfo
    {
        public ConnectionFieldInfo(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class ConnectionInfo
    {
        public ConnectionInfo(int fieldCount)
        {
            Fields = new ConnectionFieldInfo[fieldCount];
        }

        public ConnectionFieldInfo[] Fields { get; private set; }
    }

    public static class RepositoryConnectionServiceFactory
    {
        private static readonly RepositoryConnectionService s_service = new RepositoryConnectionService();

        public static RepositoryConnectionService GetService()
        {
            return s_service;
        }
    }

    public class RepositoryConnectionService
    {
        /// <summary>
        /// Opens the design file at location ("" or the open file's name: the open design file).
        /// </summary>
        public RepositoryConnection Open(ECSession session, string pluginId, string location, object credentials, IExtendedParameters parameters)
        {
            if (pluginId != Constants.PluginID)
            {
                throw new ArgumentException("No repository plug-in " + pluginId);
            }
            DgnECConnectionOptions options = NamedValueAccessor<DgnECConnectionOptions, DgnECConnectionOptions>.GetFrom(parameters) ?? new DgnECConnectionOptions();
            string fileName = string.IsNullOrEmpty(location) ? DesignStore.FileName : Path.GetFullPath(location);
            XDocument document = fileName == DesignStore.FileName ? DesignStore.Document : XDocument.Load(fileName);
            return new RepositoryConnection(document, fileName, options);
        }

        public void Close(RepositoryConnection connection)
        {
            connection.Closed = true;
        }

        public void Close(RepositoryConnection connection, object unused)
        {
            Close(connection);
        }
    }

    /// <summary>A connection on one design file.</summary>
    public class RepositoryConnection
    {
        private readonly XDocument m_document;
        private readonly string m_fileName;
        private readonly DgnECConnectionOptions m_options;
        private readonly Dictionary<string, ECSchema> m_schemas = new Dictionary<string, ECSchema>();
        private readonly Dictionary<XElement, ECInstance> m_loaded = new Dictionary<XElement, ECInstance>();
        internal bool Closed;

        internal RepositoryConnection(XDocument document, string fileName, DgnECConnectionOptions options)
        {
            m_document = document;
            m_fileName = fileName;
            m_options = options;
        }

        private XElement Root
        {
            get { return m_document.Root; }
        }

        /// <summary>The instances of the file, then every relationship.</summary>
        internal IEnumerable<XElement> Nodes
        {
            get
            {
                return Root.Descendants("ECInstance").Concat(Root.Descendants("ECRelationship")).ToList();
            }
        }

        internal void Know(IECSchema schema)
        {
            if (schema != null && !m_schemas.ContainsKey(schema.Name))
            {
                m_schemas[schema.Name] = (ECSchema)schema;
            }
        }

        /// <summary>A schema already used, else one stored in the file (when asked for), else a located one.</summary>
        internal ECSchema SchemaNamed(string name)
        {
            ECSchema schema;
            if (name == null)
            {
                return null;
            }
            if (!m_schemas.TryGetValue(name, out schema))
            {
                if (m_options.DiscoverComponentTypes == DiscoverComponentTypesOptions.ScanForSchemasStoredInTheFile)
                {
                    schema = ECStore.StoredSchemas(m_document).FirstOrDefault(s => s.Name == name);
                }
                schema = schema ?? Bentley.ECObjects.ECObjects.LocateSchema(name, SchemaMatchType.Latest, null, null) as ECSchema;
                m_schemas[name] = schema;
            }
            return schema;
        }

        internal ECClass ClassOf(XElement node)
        {
            ECSchema schema = SchemaNamed((string)node.Attribute("schema"));
            return schema == null ? null : schema.GetClass((string)node.Attribute("class")) as ECClass;
        }

        /// <summary>The instance (or relationship) of a node, read once; depth is how far its relationships reach.</summary>
        internal ECInstance Load(XElement node, int depth)
        {
            ECInstance instance;
            if (!m_loaded.TryGetValue(node, out instance))
            {
                ECClass ecClass = ClassOf(node);
                if (ecClass == null)
                {
                    return null;
                }
                instance = ECStore.Read(node, ecClass);
                instance.Connection = this;
                m_loaded[node] = instance;
                ECRelationshipInstance relationship = instance as ECRelationshipInstance;
                if (relationship != null)
                {
                    relationship.Source = LoadId((string)node.Attribute("source"), depth - 1);
                    relationship.Target = LoadId((string)node.Attribute("target"), depth - 1);
                }
            }
            instance.RelatedDepth = Math.Max(instance.RelatedDepth, depth);
            return instance;
        }

        private ECInstance LoadId(string instanceId, int depth)
        {
            XElement node = Root.Descendants("ECInstance").FirstOrDefault(e => (string)e.Attribute("id") == instanceId);
            return node == null ? null : Load(node, Math.Max(depth, 0));
        }

        internal IEnumerable<IECRelationshipInstance> RelationshipsOf(ECInstance instance)
        {
            return Root.Descendants("ECRelationship")
                .Where(r => (string)r.Attribute("source") == instance.InstanceId || (string)r.Attribute("target") == instance.InstanceId)
                .Select(r => Load(r, instance.RelatedDepth)).OfType<IECRelationshipInstance>().ToList();
        }

        internal void Apply(ECInstance instance, ChangeSetElementState state)
        {
            if (!m_options.AllowEditing)
            {
                throw new InvalidOperationException("The connection on " + m_fileName + " does not allow editing");
            }
            ECRelationshipInstance relationship = instance as ECRelationshipInstance;
            if (state == ChangeSetElementState.Deleted)
            {
                if (instance.Node != null)
                {
                    instance.Node.Remove();
                }
            }
            else if (relationship != null)
            {
                if (instance.Node == null)
                {
                    instance.Node = new XElement("ECRelationship", new XAttribute("class", instance.Class.Name), new XAttribute("schema", instance.Class.Schema.Name),
                        new XAttribute("source", relationship.Source.InstanceId), new XAttribute("target", relationship.Target.InstanceId));
                    Root.Add(instance.Node);
                }
            }
            else
            {
                if (instance.Node == null)
                {
                    instance.Node = new XElement("ECInstance", new XAttribute("class", instance.Class.Name), new XAttribute("schema", instance.Class.Schema.Name), new XAttribute("id", instance.InstanceId));
                    Root.Add(instance.Node);
                }
                ECStore.Write(instance);
            }
        }

        internal void Save()
        {
            if (m_document == DesignStore.Document)
            {
                DesignStore.Save();
            }
            else
            {
                m_document.Save(m_fileName);
            }
        }
    }

    /// <summary>The EC data of the design file: stored schemas and the values of an &lt;ECInstance&gt;.</summary>
    internal static class ECStore
    {
        internal static IEnumerable<ECSchema> StoredSchemas(XDocument document)
        {
            return document.Root.Elements("ECSchema").Select(ECSchema.Read).ToList();
        }

        internal static ECInstance Read(XElement node, ECClass ecClass)
        {
            string id = (string)node.Attribute("id") ?? (string)node.Attribute("class") + ":" + (string)node.Attribute("source") + ":" + (string)node.Attribute("target");
            ECInstance instance = ecClass is IECRelationshipClass ? new ECRelationshipInstance(ecClass, id) : new ECInstance(ecClass, id);
            foreach (XElement property in node.Elements("Property"))
            {
                instance.Values[(string)property.Attribute("name")] = (string)property.Attribute("value");
            }
            instance.Node = node;
            return instance;
        }

        internal static void Write(ECInstance instance)
        {
            instance.Node.Elements("Property").Remove();
            foreach (IECPropertyValue value in instance.Where(v => v.StringValue != null))
            {
                instance.Node.Add(new XElement("Property", new XAttribute("name", value.Property.Name), new XAttribute("value", value.StringValue)));
            }
        }
    }
}

namespace Bentley.EC.Persistence
{
    public enum LoadModifiers
    {
        None
    }

    public enum ChangeSetElementState
    {
        Added,
        Modified,
        Deleted
    }

    /// <summary>Which repository plug-ins a connection uses.</summary>
    public class ProviderFilter
    {
        public ProviderFilter(bool include, string[] pluginIds)
        {
        }
    }

    /// <summary>Changes to instances and relationships, written to the file by CommitChangeSet.</summary>
    public class ChangeSet : IDisposable
    {
        internal readonly List<KeyValuePair<ECInstance, ChangeSetElementState>> Changes = new List<KeyValuePair<ECInstance, ChangeSetElementState>>();

        public ChangeSet(bool persistNow)
        {
        }

        public void Add(IECInstance instance)
        {
            Add(instance, ChangeSetElementState.Modified);
        }

        public void Add(IECInstance instance, ChangeSetElementState state)
        {
            Changes.Add(new KeyValuePair<ECInstance, ChangeSetElementState>((ECInstance)instance, state));
        }

        public void Dispose()
        {
            Changes.Clear();
        }
    }

    public class QueryResults : IDisposable
    {
        private readonly List<IECInstance> m_instances;

        internal QueryResults(List<IECInstance> instances)
        {
            m_instances = instances;
        }

        public int Count
        {
            get { return m_instances.Count; }
        }

        public IEnumerable<IECInstance> ElementsInAllPages
        {
            get { return m_instances; }
        }

        public void Dispose()
        {
        }
    }

    public static class PersistenceServiceFactory
    {
        private static readonly PersistenceService s_service = new PersistenceService();

        public static PersistenceService GetService()
        {
            return s_service;
        }
    }

    public class PersistenceService
    {
        public QueryResults ExecuteQuery(RepositoryConnection connection, ECQuery query, int pageSize, LoadModifiers modifiers, object unused)
        {
            return ExecuteQuery(connection, query, pageSize);
        }

        /// <summary>Every instance (or relationship) of the file whose class the query searches, in file order.</summary>
        public QueryResults ExecuteQuery(RepositoryConnection connection, ECQuery query, int pageSize)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }
            if (connection.Closed)
            {
                throw new InvalidOperationException("The connection is closed");
            }
            foreach (KeyValuePair<IECClass, bool> searchClass in query.SearchClasses)
            {
                connection.Know(searchClass.Key.Schema);
            }
            // pageSize is ignored and all results come back as one page, where the EC framework
            // loads them page by page.
            List<IECInstance> found = new List<IECInstance>();
            foreach (XElement node in connection.Nodes)
            {
                ECClass ecClass = connection.ClassOf(node);
                if (ecClass != null && query.Searches(ecClass))
                {
                    found.Add(connection.Load(node, query.RelatedDepth));
                }
            }
            return new QueryResults(found);
        }

        public void CommitChangeSet(RepositoryConnection connection, ChangeSet changeSet)
        {
            foreach (KeyValuePair<ECInstance, ChangeSetElementState> change in changeSet.Changes)
            {
                connection.Apply(change.Key, change.Value);
            }
            connection.Save();
        }

        /// <summary>What names schemas for a query read from a file: the connection's schemas.</summary>
        public object GetSchemaContext(RepositoryConnection connection)
        {
            return connection;
        }
    }
}

namespace Bentley.EC.Persistence.Query
{
    public class SelectCriteria
    {
        public bool SelectAllProperties { get; set; }
    }

    public class ECQuery
    {
        internal readonly List<KeyValuePair<IECClass, bool>> SearchClasses = new List<KeyValuePair<IECClass, bool>>();
        internal int RelatedDepth;

        public ECQuery()
        {
            SelectClause = new SelectCriteria();
        }

        public SelectCriteria SelectClause { get; private set; }

        /// <summary>A null class is ignored; polymorphic also finds instances of derived classes.</summary>
        public void AddSearchClass(IECClass ecClass, bool polymorphic)
        {
            if (ecClass != null)
            {
                SearchClasses.Add(new KeyValuePair<IECClass, bool>(ecClass, polymorphic));
            }
        }

        internal bool Searches(ECClass ecClass)
        {
            return SearchClasses.Any(c => c.Value ? ecClass.Is(c.Key) : c.Key.Name == ecClass.Name && c.Key.Schema.Name == ecClass.Schema.Name);
        }
    }

    public static class QueryHelper
    {
        /// <summary>The query's instances also reach their relationships, depth levels far.</summary>
        public static void SelectAllRelatedInstances(ECQuery query, RepositoryConnection connection, bool unused, int depth)
        {
            query.RelatedDepth = depth;
        }
    }
}

namespace Bentley.ECObjects.XMLSerialization
{
    /// <summary>The name under which a query reader finds its schema context.</summary>
    public sealed class QueryDeserializationSchemaContext
    {
    }
}

namespace Bentley.Serialization
{
    public static class DynamicXmlSerializer
    {
        /// <summary>
        /// Reads a query file: &lt;ECQuery&gt; with &lt;SearchClass schema=".." class=".." polymorphic="true"/&gt;
        /// children, classes resolved through the schema context set in the parameters.
        /// </summary>
        public static object Deserialize(XmlReader reader, IExtendedParameters parameters)
        {
            // Only the simple format above is read, not the full query XML that the EC framework's
            // serializer reads and writes.
            RepositoryConnection context = NamedValueAccessor<QueryDeserializationSchemaContext, object>.GetFrom(parameters) as RepositoryConnection;
            XElement root = XElement.Load(reader);
            if (root.Name != "ECQuery" || context == null)
            {
                throw new InvalidDataException("Not a query, or no schema context");
            }
            ECQuery query = new ECQuery();
            foreach (XElement searchClass in root.Elements("SearchClass"))
            {
                ECSchema schema = context.SchemaNamed((string)searchClass.Attribute("schema"));
                IECClass ecClass = schema == null ? null : schema.GetClass((string)searchClass.Attribute("class"));
                if (ecClass == null)
                {
                    throw new InvalidDataException("No class " + (string)searchClass.Attribute("class") + " in schema " + (string)searchClass.Attribute("schema"));
                }
                query.AddSearchClass(ecClass, (bool?)searchClass.Attribute("polymorphic") ?? true);
            }
            return query;
        }
    }
}

namespace Bentley.ECXAttributes
{
    public static class ECXAttributes
    {
        /// <summary>Returns true to stop the traversal.</summary>
        public delegate bool TraverseDelegate(IECInstance instance, IntPtr xAttribute, object userObj);

        /// <summary>A schema stored in the design file of the cache's model.</summary>
        public static IECSchema LocateSchema(IntPtr cache, bool unused, string name, int major, int minor, SchemaMatchType matchType)
        {
            return ECSchema.Match(ECStore.StoredSchemas(Module1.NodeOf(cache).Document), name, major, minor, matchType);
        }

        /// <summary>Visits the instances attached to the element, in order, until the delegate returns true.</summary>
        public static void Traverse(TraverseDelegate visit, Bentley.Internal.MicroStation.Elements.Element element, object userObj)
        {
            List<ECSchema> stored = ECStore.StoredSchemas(element.Node.Document).ToList();
            foreach (XElement node in element.Node.Elements("ECInstance"))
            {
                string schemaName = (string)node.Attribute("schema");
                IECSchema schema = stored.FirstOrDefault(s => s.Name == schemaName) ?? Bentley.ECObjects.ECObjects.LocateSchema(schemaName, SchemaMatchType.Latest, null, null);
                ECClass ecClass = schema == null ? null : schema.GetClass((string)node.Attribute("class")) as ECClass;
                // The XAttribute handle is always IntPtr.Zero here; MicroStation passes the handle
                // of the XAttribute that holds the instance.
                if (ecClass != null && visit(ECStore.Read(node, ecClass), IntPtr.Zero, userObj))
                {
                    return;
                }
            }
        }
    }
}
