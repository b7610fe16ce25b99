// Stand-in for the CAD host's element object: a working copy of one <Element> of the design
// file; Rewrite stores the copy back in the file.
using System;
using System.Linq;
using System.Xml.Linq;
using HostStandIn;

namespace Bentley.Interop.MicroStationDGN
{
    public partial class Element
    {
        internal XElement Node;

        internal Element(XElement node)
        {
            Node = node;
        }

        internal static Element FromNode(XElement node)
        {
            return new Element(new XElement(node));
        }

        public long ID
        {
            get { return (long)Node.Attribute("id"); }
        }

        internal bool IsSelected
        {
            get { return (string)Node.Attribute("selected") == "true"; }
        }

        /// <summary>
        /// Stores this working copy in the design file in place of the element with its id.
        /// </summary>
        public void Rewrite()
        {
            XElement stored = DesignStore.FindElement(ID);
            if (stored == null)
            {
                throw new InvalidOperationException("Element " + ID + " is not in the design file");
            }
            stored.ReplaceWith(new XElement(Node));
        }
    }
}
