// Stand-in for the CAD host's active settings: the <ActiveSettings> element of the design file.
using System.Xml.Linq;
using HostStandIn;

namespace Bentley.Interop.MicroStationDGN
{
    public partial class Settings
    {
        internal XElement Node
        {
            get
            {
                XElement node = DesignStore.Root.Element("ActiveSettings");
                if (node == null)
                {
                    node = new XElement("ActiveSettings");
                    DesignStore.Root.Add(node);
                }
                return node;
            }
        }

        /// <summary>
        /// Makes the named text style active; an empty name makes none active.
        /// </summary>
        internal void SetTextStyleName(string name)
        {
            Node.SetAttributeValue("textStyle", name);
        }
    }

    public partial class Application
    {
        public Settings ActiveSettings
        {
            get { return new Settings(); }
        }
    }
}
