// Stand-in for the civil SDK's surfaces: the <Surfaces> element of the design file, its active
// surface, and the surface's features with their styles and descriptions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using HostStandIn;

namespace Bentley.InRoads.Sdk
{
    public static partial class SdkManager
    {
        public static Dtm.Surfaces Surfaces
        {
            get { return new Dtm.Surfaces(); }
        }
    }
}

namespace Bentley.InRoads.Sdk.Dtm
{
    public class Surfaces
    {
        /// <summary>
        /// The surface that the active attribute names, or null when none is active.
        /// </summary>
        public Surface Active
        {
            get
            {
                XElement surfaces = DesignStore.Root.Element("Surfaces");
                string name = surfaces == null ? null : (string)surfaces.Attribute("active");
                XElement node = name == null ? null : surfaces.Elements("Surface").FirstOrDefault(s => (string)s.Attribute("name") == name);
                return node == null ? null : new Surface(node);
            }
        }
    }

    public class Surface
    {
        private readonly XElement m_node;

        internal Surface(XElement node)
        {
            m_node = node;
        }

        public string Name
        {
            get { return (string)m_node.Attribute("name"); }
        }

        public IEnumerable<Feature> GetFeatures()
        {
            return m_node.Elements("Feature").Select(f => new Feature(f)).ToList();
        }
    }

    /// <summary>
    /// One feature of a surface; its description is written straight into the design file.
    /// </summary>
    public class Feature
    {
        private readonly XElement m_node;

        internal Feature(XElement node)
        {
            m_node = node;
        }

        /// <summary>
        /// The style names of the comma-separated styles attribute.
        /// </summary>
        public IEnumerable<string> Styles
        {
            get { return ((string)m_node.Attribute("styles") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()); }
        }

        public string Description
        {
            get { return (string)m_node.Attribute("description") ?? ""; }
            set { m_node.SetAttributeValue("description", value); }
        }
    }
}
