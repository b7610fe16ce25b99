// Stand-in for the EC framework's schemas: schemas read from plain schema XML files
// (<Name>.<MM>.<mm>.ecschema.xml) found through registered search-path locaters, or stored in the
// design file as <ECSchema> elements; classes with base classes and typed properties, and
// relationship classes. The format is in stubs/README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;

namespace Bentley.ECObjects
{
    public static class ECObjects
    {
        private static readonly List<XML.SearchPathSchemaFileLocater> s_locaters = new List<XML.SearchPathSchemaFileLocater>();

        public static bool IsSchemaLocaterRegistered(XML.SearchPathSchemaFileLocater locater)
        {
            return s_locaters.Contains(locater);
        }

        public static void AddSchemaLocater(XML.SearchPathSchemaFileLocater locater)
        {
            s_locaters.Add(locater);
        }

        /// <summary>
        /// name is "Name" (any version, the latest wins) or "Name.MM.mm"; every registered folder is
        /// searched. Null when no file holds a matching schema.
        /// </summary>
        public static IECSchema LocateSchema(string name, SchemaMatchType matchType, object context, object unused)
        {
            string[] parts = name.Split('.');
            List<ECSchema> found = new List<ECSchema>();
            foreach (XML.SearchPathSchemaFileLocater locater in s_locaters)
            {
                found.AddRange(locater.Read(parts[0]));
            }
            if (parts.Length < 3)
            {
                return ECSchema.Match(found, parts[0], -1, 0, matchType);
            }
            return ECSchema.Match(found, parts[0], int.Parse(parts[1]), int.Parse(parts[2]), matchType);
        }
    }
}

namespace Bentley.ECObjects.XML
{
    /// <summary>Finds schema files in one folder; two locaters of the same folder are equal.</summary>
    public class SearchPathSchemaFileLocater
    {
        private readonly string m_folder;

        public SearchPathSchemaFileLocater(string folder, bool unused1, bool unused2)
        {
            m_folder = folder;
        }

        internal IEnumerable<ECSchema> Read(string schemaName)
        {
            if (string.IsNullOrEmpty(m_folder) || !Directory.Exists(m_folder))
            {
                return new ECSchema[0];
            }
            return Directory.GetFiles(m_folder, schemaName + ".*ecschema.xml").Select(f => ECSchema.Read(XElement.Load(f)));
        }

        public override bool Equals(object obj)
        {
            SearchPathSchemaFileLocater other = obj as SearchPathSchemaFileLocater;
            return other != null && string.Equals(other.m_folder, m_folder);
        }

        public override int GetHashCode()
        {
            return (m_folder ?? "").GetHashCode();
        }
    }
}

namespace Bentley.ECObjects.Schema
{
    public enum SchemaMatchType
    {
        Identical,
        Latest,
        LatestReadCompatible
    }

    public interface IECSchema
    {
        string Name { get; }
        string FullName { get; }
        IECClass GetClass(string name);
        IECClass[] GetClasses();
        IECClass[] GetRelationshipClasses();
    }

    public interface IECClass
    {
        string Name { get; }
        IECSchema Schema { get; }
        bool HasBaseClasses { get; }
        /// <summary>The property of that name, inherited ones included; null if none.</summary>
        IECProperty this[string propertyName] { get; }
        bool Is(IECClass other);
        IECInstance CreateInstance();
    }

    public interface IECRelationshipClass : IECClass
    {
    }

    public interface IECProperty
    {
        string Name { get; }
        IECType Type { get; }
    }

    /// <summary>A primitive type: "string", "double" or "int".</summary>
    public interface IECType
    {
        string Name { get; }
    }

    internal sealed class ECSchema : IECSchema
    {
        private readonly List<ECClass> m_classes = new List<ECClass>();
        internal int Major;
        internal int Minor;

        public string Name { get; private set; }

        public string FullName
        {
            get { return Name + "." + Major.ToString("00") + "." + Minor.ToString("00"); }
        }

        /// <summary>Reads &lt;ECSchema name=".." version="MM.mm"&gt; with its ECClass and ECRelationshipClass children.</summary>
        internal static ECSchema Read(XElement node)
        {
            string[] version = ((string)node.Attribute("version") ?? "01.00").Split('.');
            ECSchema schema = new ECSchema { Name = (string)node.Attribute("name"), Major = int.Parse(version[0]), Minor = int.Parse(version[1]) };
            foreach (XElement cls in node.Elements().Where(e => e.Name == "ECClass" || e.Name == "ECRelationshipClass"))
            {
                ECClass ecClass = cls.Name == "ECClass" ? new ECClass() : new ECRelationshipClass();
                ecClass.Name = (string)cls.Attribute("name");
                ecClass.m_schema = schema;
                ecClass.BaseNames = ((string)cls.Attribute("baseClasses") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ecClass.OwnProperties = cls.Elements("ECProperty").Select(p => (IECProperty)new ECProperty((string)p.Attribute("name"), (string)p.Attribute("typeName") ?? "string")).ToList();
                schema.m_classes.Add(ecClass);
            }
            return schema;
        }

        /// <summary>
        /// The schema of that name whose version matches: any (major &lt; 0) or Latest give the
        /// highest at or above the one asked; Identical the same; LatestReadCompatible the highest of
        /// the same major version.
        /// </summary>
        internal static ECSchema Match(IEnumerable<ECSchema> schemas, string name, int major, int minor, SchemaMatchType matchType)
        {
            IEnumerable<ECSchema> named = schemas.Where(s => s.Name == name);
            if (major >= 0)
            {
                if (matchType == SchemaMatchType.Identical)
                {
                    named = named.Where(s => s.Major == major && s.Minor == minor);
                }
                else if (matchType == SchemaMatchType.LatestReadCompatible)
                {
                    named = named.Where(s => s.Major == major && s.Minor >= minor);
                }
                else
                {
                    named = named.Where(s => s.Major > major || (s.Major == major && s.Minor >= minor));
                }
            }
            return named.OrderByDescending(s => s.Major * 1000 + s.Minor).FirstOrDefault();
        }

        public IECClass GetClass(string name)
        {
            return m_classes.FirstOrDefault(c => c.Name == name);
        }

        public IECClass[] GetClasses()
        {
            return m_classes.ToArray();
        }

        public IECClass[] GetRelationshipClasses()
        {
            return m_classes.OfType<ECRelationshipClass>().ToArray();
        }
    }

    internal class ECClass : IECClass
    {
        internal ECSchema m_schema;
        internal string[] BaseNames;
        internal List<IECProperty> OwnProperties;

        public string Name { get; internal set; }

        public IECSchema Schema
        {
            get { return m_schema; }
        }

        public bool HasBaseClasses
        {
            get { return BaseNames.Length > 0; }
        }

        internal IEnumerable<ECClass> BaseClasses
        {
            get { return BaseNames.Select(n => m_schema.GetClass(n)).OfType<ECClass>(); }
        }

        /// <summary>Every property, those of the base classes first.</summary>
        internal IEnumerable<IECProperty> Properties
        {
            get { return BaseClasses.SelectMany(b => b.Properties).Concat(OwnProperties); }
        }

        public IECProperty this[string propertyName]
        {
            get { return Properties.FirstOrDefault(p => p.Name == propertyName); }
        }

        /// <summary>True for the same class (same schema and class name) or one of its base classes.</summary>
        public bool Is(IECClass other)
        {
            if (other == null)
            {
                return false;
            }
            if (other.Name == Name && other.Schema.Name == m_schema.Name)
            {
                return true;
            }
            return BaseClasses.Any(b => b.Is(other));
        }

        public virtual IECInstance CreateInstance()
        {
            return new ECInstance(this, Guid.NewGuid().ToString());
        }
    }

    internal sealed class ECRelationshipClass : ECClass, IECRelationshipClass
    {
        public override IECInstance CreateInstance()
        {
            return new ECRelationshipInstance(this, Guid.NewGuid().ToString());
        }
    }

    internal sealed class ECProperty : IECProperty, IECType
    {
        private readonly string m_typeName;

        internal ECProperty(string name, string typeName)
        {
            Name = name;
            m_typeName = typeName;
        }

        public string Name { get; private set; }

        public IECType Type
        {
            get { return this; }
        }

        string IECType.Name
        {
            get { return m_typeName; }
        }
    }
}
