// Stand-in for the CAD host's element object: a working copy of one <Element> of the design
// file; Rewrite stores the copy back in the file. Also its symbology, type tests and typed views
// (chainable, closed, cell, text, text node, complex) and Move.
using System;
using System.Collections.Generic;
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

        internal string Type
        {
            get { return (string)Node.Attribute("type"); }
        }

        /// <summary>
        /// The level of the file's level table that the element names; null without one.
        /// </summary>
        public Level Level
        {
            get { return Levels.Lookup((string)Node.Attribute("level")); }
        }

        public void let_Level(Level level)
        {
            Node.SetAttributeValue("level", level.Name);
        }

        /// <summary>
        /// Colour index; -1 is by level.
        /// </summary>
        public int Color
        {
            get { return (int?)Node.Attribute("color") ?? 0; }
            set { Node.SetAttributeValue("color", value); }
        }

        public LineStyle LineStyle
        {
            get { return new LineStyle((string)Node.Attribute("style") ?? "0"); }
        }

        public void let_LineStyle(LineStyle style)
        {
            Node.SetAttributeValue("style", style.Name);
        }

        public int LineWeight
        {
            get { return (int?)Node.Attribute("weight") ?? 0; }
            set { Node.SetAttributeValue("weight", value); }
        }

        public bool IsChainableElement()
        {
            return Type == "Line" || Type == "LineString";
        }

        public bool IsClosedElement()
        {
            return Type == "Shape";
        }

        public bool IsCellElement()
        {
            return Type == "Cell";
        }

        public bool IsTextElement()
        {
            return Type == "Text";
        }

        public bool IsTextNodeElement()
        {
            return Type == "TextNode";
        }

        /// <summary>
        /// Cells and text nodes hold sub-elements.
        /// </summary>
        public bool IsComplexElement()
        {
            return IsCellElement() || IsTextNodeElement();
        }

        public ChainableElement AsChainableElement()
        {
            return new ChainableElement { Node = Node };
        }

        public ClosedElement AsClosedElement()
        {
            return new ClosedElement { Node = Node };
        }

        public CellElement AsCellElement()
        {
            return new CellElement { Node = Node };
        }

        public TextElement AsTextElement()
        {
            return new TextElement { Node = Node };
        }

        public TextNodeElement AsTextNodeElement()
        {
            return new TextNodeElement { Node = Node };
        }

        public ComplexElement AsComplexElement()
        {
            return new ComplexElement { Node = Node };
        }

        /// <summary>
        /// Moves every point and origin of the element and of its sub-elements by the offset.
        /// </summary>
        public void Move(ref Point3d Offset)
        {
            Point3d offset = Offset;
            foreach (XElement node in Node.DescendantsAndSelf("Element"))
            {
                if (node.Attribute("points") != null)
                {
                    node.SetAttributeValue("points", string.Join(" ", Points(node, "points").Select(p => Format(Add(p, offset)))));
                }
                if (node.Attribute("origin") != null)
                {
                    node.SetAttributeValue("origin", Format(Add(Points(node, "origin")[0], offset)));
                }
            }
        }

        /// <summary>
        /// The box around every point and origin of the element and its sub-elements; null when it
        /// has none.
        /// </summary>
        internal Range3d? Range
        {
            get
            {
                List<Point3d> all = Node.DescendantsAndSelf("Element").SelectMany(n => Points(n, "points").Concat(Points(n, "origin"))).ToList();
                if (all.Count == 0)
                {
                    return null;
                }
                return new Range3d
                {
                    Low = new Point3d { X = all.Min(p => p.X), Y = all.Min(p => p.Y), Z = all.Min(p => p.Z) },
                    High = new Point3d { X = all.Max(p => p.X), Y = all.Max(p => p.Y), Z = all.Max(p => p.Z) }
                };
            }
        }

        /// <summary>
        /// The points of an attribute written "x,y,z x,y,z ...".
        /// </summary>
        internal static List<Point3d> Points(XElement node, string attribute)
        {
            string text = (string)node.Attribute(attribute) ?? "";
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t =>
            {
                string[] xyz = t.Split(',');
                return new Point3d { X = DesignStore.ToDouble(xyz[0]), Y = DesignStore.ToDouble(xyz[1]), Z = xyz.Length > 2 ? DesignStore.ToDouble(xyz[2]) : 0 };
            }).ToList();
        }

        internal static string Format(Point3d p)
        {
            return DesignStore.FromDouble(p.X) + "," + DesignStore.FromDouble(p.Y) + "," + DesignStore.FromDouble(p.Z);
        }

        private static Point3d Add(Point3d p, Point3d offset)
        {
            return new Point3d { X = p.X + offset.X, Y = p.Y + offset.Y, Z = p.Z + offset.Z };
        }
    }

    /// <summary>
    /// A line or line string.
    /// </summary>
    public class ChainableElement
    {
        internal XElement Node;

        public Point3d StartPoint
        {
            get { return Element.Points(Node, "points")[0]; }
        }
    }

    /// <summary>
    /// A shape: its vertices in order (the closing vertex may repeat the first).
    /// </summary>
    public class ClosedElement
    {
        internal XElement Node;

        /// <summary>
        /// The centre of the shape's area in X and Y (the mean of its vertices when it has no area);
        /// Z is the mean of the vertices.
        /// </summary>
        public Point3d Centroid()
        {
            List<Point3d> p = Element.Points(Node, "points");
            double area = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                area += cross / 2;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            if (Math.Abs(area) < 1e-12)
            {
                return new Point3d { X = p.Average(q => q.X), Y = p.Average(q => q.Y), Z = p.Average(q => q.Z) };
            }
            return new Point3d { X = cx / (6 * area), Y = cy / (6 * area), Z = p.Average(q => q.Z) };
        }
    }

    public class CellElement
    {
        internal XElement Node;

        public Point3d Origin
        {
            get { return Element.Points(Node, "origin")[0]; }
        }
    }

    public class TextElement
    {
        internal XElement Node;

        public Point3d Origin
        {
            get { return Element.Points(Node, "origin")[0]; }
        }

        /// <summary>
        /// The text's own <TextStyle> child; null when it has none.
        /// </summary>
        public TextStyle TextStyle
        {
            get
            {
                XElement style = Node.Element("TextStyle");
                return style == null ? null : new TextStyle(style);
            }
        }
    }

    public class TextNodeElement
    {
        internal XElement Node;

        public Point3d Origin
        {
            get { return Element.Points(Node, "origin")[0]; }
        }
    }

    public class ComplexElement
    {
        internal XElement Node;

        public ElementEnumerator GetSubElements()
        {
            return new ElementEnumerator(Node.Elements("Element").Select(n => new Element(n)));
        }
    }
}
