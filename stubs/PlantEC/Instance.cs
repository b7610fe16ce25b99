// Stand-in for the EC framework's instances: property values of a class (kept as text, read and
// written as string, double or int), relationship instances between two instances, and the
// relationships of an instance read from the design file it came from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Bentley.ECObjects.Schema;
using Bentley.ECSystem.Repository;

namespace Bentley.ECObjects.Instance
{
    public interface IECNamedValueContainer
    {
        IECClass ClassDefinition { get; }
    }

    public interface IECPropertyValue
    {
        IECProperty Property { get; }
        IECType Type { get; }
        /// <summary>Null when no value is set.</summary>
        string StringValue { get; set; }
        /// <summary>0 when no value is set.</summary>
        double DoubleValue { get; set; }
        int IntValue { get; set; }
    }

    public interface IECInstance : IECNamedValueContainer, IEnumerable<IECPropertyValue>
    {
        string InstanceId { get; }
        /// <summary>Throws ArgumentException for a name that is not a property of the class.</summary>
        IECPropertyValue this[string accessString] { get; }
        /// <summary>Null when the class has no such property.</summary>
        IECPropertyValue FindPropertyValue(string accessString, bool unused1, bool unused2, bool unused3);
        void SetAsString(string accessString, string value);
        /// <summary>Where this instance is source or target, when the query selected related instances.</summary>
        IECRelationshipInstanceCollection GetRelationshipInstances();
    }

    public interface IECRelationshipInstance : IECInstance
    {
        IECInstance Source { get; set; }
        IECInstance Target { get; set; }
    }

    public interface IECRelationshipInstanceCollection : ICollection<IECRelationshipInstance>
    {
    }

    public class ECInstanceList : List<IECInstance>
    {
    }

    public class ECInstance : IECInstance
    {
        internal readonly ECClass Class;
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        internal XElement Node;                    // the <ECInstance> it was read from, if any
        internal RepositoryConnection Connection;  // the connection that read it, if any
        internal int RelatedDepth;                 // how many relationship levels it reaches
        private RelationshipCollection m_relationships;

        internal ECInstance(ECClass ecClass, string instanceId)
        {
            Class = ecClass;
            InstanceId = instanceId;
        }

        public IECClass ClassDefinition
        {
            get { return Class; }
        }

        public string InstanceId { get; private set; }

        public IECPropertyValue this[string accessString]
        {
            get
            {
                IECProperty property = Class[accessString];
                if (property == null)
                {
                    throw new ArgumentException("No property " + accessString + " in class " + Class.Name);
                }
                return new ECPropertyValue(this, property);
            }
        }

        public IECPropertyValue FindPropertyValue(string accessString, bool unused1, bool unused2, bool unused3)
        {
            return Class[accessString] == null ? null : this[accessString];
        }

        public void SetAsString(string accessString, string value)
        {
            this[accessString].StringValue = value;
        }

        public IECRelationshipInstanceCollection GetRelationshipInstances()
        {
            if (m_relationships == null)
            {
                m_relationships = new RelationshipCollection();
                if (Connection != null && RelatedDepth > 0)
                {
                    m_relationships.AddRange(Connection.RelationshipsOf(this));
                }
            }
            return m_relationships;
        }

        public IEnumerator<IECPropertyValue> GetEnumerator()
        {
            return Class.Properties.Select(p => (IECPropertyValue)new ECPropertyValue(this, p)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal sealed class ECRelationshipInstance : ECInstance, IECRelationshipInstance
    {
        internal ECRelationshipInstance(ECClass ecClass, string instanceId) : base(ecClass, instanceId)
        {
        }

        public IECInstance Source { get; set; }
        public IECInstance Target { get; set; }
    }

    internal sealed class RelationshipCollection : List<IECRelationshipInstance>, IECRelationshipInstanceCollection
    {
    }

    internal sealed class ECPropertyValue : IECPropertyValue
    {
        private readonly ECInstance m_instance;

        internal ECPropertyValue(ECInstance instance, IECProperty property)
        {
            m_instance = instance;
            Property = property;
        }

        public IECProperty Property { get; private set; }

        public IECType Type
        {
            get { return Property.Type; }
        }

        public string StringValue
        {
            get
            {
                string value;
                m_instance.Values.TryGetValue(Property.Name, out value);
                return value;
            }
            set
            {
                if (value == null)
                {
                    m_instance.Values.Remove(Property.Name);
                }
                else
                {
                    m_instance.Values[Property.Name] = value;
                }
            }
        }

        public double DoubleValue
        {
            get { return StringValue == null ? 0 : double.Parse(StringValue, CultureInfo.InvariantCulture); }
            set { StringValue = value.ToString("R", CultureInfo.InvariantCulture); }
        }

        public int IntValue
        {
            get { return StringValue == null ? 0 : int.Parse(StringValue, CultureInfo.InvariantCulture); }
            set { StringValue = value.ToString(CultureInfo.InvariantCulture); }
        }
    }
}
