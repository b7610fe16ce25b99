// Stand-in for the CAD host's active settings: the <ActiveSettings> element of the design file
// (level, color, lineStyle, lineWeight, textStyle = the active text style's name) and its
// <TextStyle> child holding the active text parameters.
using System;
using System.Linq;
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
        /// Makes the named text style active: its parameters become the active text parameters.
        /// An empty name makes none active and keeps the parameters; an unknown name changes nothing.
        /// </summary>
        internal void SetTextStyleName(string name)
        {
            XElement style = DesignStore.Root.Elements("TextStyles").Elements("TextStyle").FirstOrDefault(s => (string)s.Attribute("name") == name);
            if (name != "" && style == null)
            {
                Console.WriteLine("Text style not found: " + name);
                return;
            }
            Node.SetAttributeValue("textStyle", name);
            if (style != null)
            {
                Node.Elements("TextStyle").Remove();
                Node.Add(new XElement(style));
            }
        }

        public Level Level
        {
            get { return Levels.Lookup((string)Node.Attribute("level")); }
        }

        public void let_Level(Level level)
        {
            Node.SetAttributeValue("level", level.Name);
        }

        public int Color
        {
            get { return (int?)Node.Attribute("color") ?? 0; }
            set { Node.SetAttributeValue("color", value); }
        }

        public LineStyle LineStyle
        {
            get { return new LineStyle((string)Node.Attribute("lineStyle") ?? "0"); }
        }

        public void let_LineStyle(LineStyle style)
        {
            Node.SetAttributeValue("lineStyle", style.Name);
        }

        public int LineWeight
        {
            get { return (int?)Node.Attribute("lineWeight") ?? 0; }
            set { Node.SetAttributeValue("lineWeight", value); }
        }

        /// <summary>
        /// The active text parameters (never null).
        /// </summary>
        public TextStyle TextStyle
        {
            get
            {
                XElement style = Node.Element("TextStyle");
                if (style == null)
                {
                    style = new XElement("TextStyle");
                    Node.Add(style);
                }
                return new TextStyle(style);
            }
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
