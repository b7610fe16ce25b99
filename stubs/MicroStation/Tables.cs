// Stand-in for the CAD host's named tables of a design file: levels, line styles, fonts and text
// styles (the <Levels>, <LineStyles>, <Fonts> and <TextStyles> elements of the design file).
using System;
using System.Collections;
using System.Linq;
using System.Xml.Linq;
using HostStandIn;

namespace Bentley.Interop.MicroStationDGN
{
    public enum MsdFontType
    {
        msdFontTypeTrueType
    }

    public enum MsdTextJustification
    {
        msdTextJustificationLeftTop,
        msdTextJustificationLeftCenter,
        msdTextJustificationLeftBottom,
        msdTextJustificationCenterTop,
        msdTextJustificationCenterCenter,
        msdTextJustificationCenterBottom,
        msdTextJustificationRightTop,
        msdTextJustificationRightCenter,
        msdTextJustificationRightBottom
    }

    public class Level
    {
        internal Level(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// True when an element of the model, or a sub-element of one, is on this level; a null
        /// model means the active one.
        /// </summary>
        public bool IsInUseWithinModel(ModelReference Model)
        {
            return (Model == null ? DesignStore.ActiveModel : Model.Node).Descendants("Element").Any(e => (string)e.Attribute("level") == Name);
        }
    }

    /// <summary>
    /// The file's level table.
    /// </summary>
    public class Levels : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            return DesignStore.Root.Elements("Levels").Elements("Level").Select(l => new Level((string)l.Attribute("name"))).ToList().GetEnumerator();
        }

        /// <summary>
        /// The level of that name, or null.
        /// </summary>
        public Level Find(string Name, object unused)
        {
            return Lookup(Name);
        }

        internal static Level Lookup(string name)
        {
            bool known = name != null && DesignStore.Root.Elements("Levels").Elements("Level").Any(l => (string)l.Attribute("name") == name);
            return known ? new Level(name) : null;
        }
    }

    public class LineStyle
    {
        internal LineStyle(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class LineStyles
    {
        /// <summary>
        /// The line style of that name in the file's table, or null.
        /// </summary>
        public LineStyle Find(string Name, object unused)
        {
            bool known = DesignStore.Root.Elements("LineStyles").Elements("LineStyle").Any(l => (string)l.Attribute("name") == Name);
            return known ? new LineStyle(Name) : null;
        }
    }

    public class Font
    {
        internal Font(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Fonts
    {
        /// <summary>
        /// The font of that name and type (type="TrueType") in the file's table, or null.
        /// </summary>
        public Font Find(MsdFontType Type, string Name, object unused)
        {
            string type = Type.ToString().Substring("msdFontType".Length);
            bool known = DesignStore.Root.Elements("Fonts").Elements("Font").Any(f => (string)f.Attribute("name") == Name && (string)f.Attribute("type") == type);
            return known ? new Font(Name) : null;
        }
    }

    /// <summary>
    /// Text parameters held by a <TextStyle> element: font, height, width, justification
    /// (LeftTop ... RightBottom) and color (the style uses colour only when it has one).
    /// </summary>
    public class TextStyle
    {
        internal readonly XElement Node;

        internal TextStyle(XElement node)
        {
            Node = node;
        }

        public Font Font
        {
            get
            {
                string name = (string)Node.Attribute("font");
                return string.IsNullOrEmpty(name) ? null : new Font(name);
            }
            set { Node.SetAttributeValue("font", value == null ? null : value.Name); }
        }

        public void let_Font(Font font)
        {
            Font = font;
        }

        public double Height
        {
            get { return DesignStore.ToDouble((string)Node.Attribute("height")); }
            set { Node.SetAttributeValue("height", DesignStore.FromDouble(value)); }
        }

        public double Width
        {
            get { return DesignStore.ToDouble((string)Node.Attribute("width")); }
            set { Node.SetAttributeValue("width", DesignStore.FromDouble(value)); }
        }

        public MsdTextJustification Justification
        {
            get { return (MsdTextJustification)Enum.Parse(typeof(MsdTextJustification), "msdTextJustification" + ((string)Node.Attribute("justification") ?? "CenterCenter")); }
            set { Node.SetAttributeValue("justification", value.ToString().Substring("msdTextJustification".Length)); }
        }

        public bool UsesColor
        {
            get { return Node.Attribute("color") != null; }
        }

        public int Color
        {
            get { return (int?)Node.Attribute("color") ?? 0; }
        }
    }

    public partial class DesignFile
    {
        public Levels Levels
        {
            get { return new Levels(); }
        }

        public LineStyles LineStyles
        {
            get { return new LineStyles(); }
        }

        public Fonts Fonts
        {
            get { return new Fonts(); }
        }
    }

    public partial class ModelReference
    {
        /// <summary>
        /// The levels of the model's file.
        /// </summary>
        public Levels Levels
        {
            get { return new Levels(); }
        }
    }

    public partial class Application
    {
        public LineStyle ByLevelLineStyle()
        {
            return new LineStyle("ByLevel");
        }
    }
}
