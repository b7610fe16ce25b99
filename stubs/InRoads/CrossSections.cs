// Stand-in for the civil SDK's cross sections: the <CrossSectionSet> elements of the active model
// of the design file, their <CrossSection> windows, and the conversion between a drawing point and
// a window's offset and elevation; also the SDK's own 2D and 3D points.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using HostStandIn;

namespace Bentley.InRoads.Sdk
{
    public static partial class SdkManager
    {
        /// <summary>
        /// The cross-section sets of the active model, read afresh on each call, so every caller
        /// walks each set's sections from its first one.
        /// </summary>
        public static IEnumerable<CrossSection.CrossSectionSet> CrossSections
        {
            get { return DesignStore.ActiveModel.Elements("CrossSectionSet").Select(s => new CrossSection.CrossSectionSet(s)).ToList(); }
        }
    }
}

namespace Bentley.InRoads.Sdk.Common
{
    public struct Point2d
    {
        public double X;
        public double Y;

        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Point3d
    {
        public double X;
        public double Y;
        public double Z;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static implicit operator Bentley.Interop.MicroStationDGN.Point3d(Point3d p)
        {
            return new Bentley.Interop.MicroStationDGN.Point3d { X = p.X, Y = p.Y, Z = p.Z };
        }
    }
}

namespace Bentley.InRoads.Sdk.CrossSection
{
    /// <summary>
    /// One set of section windows; MoveNext/Current walk its sections in file order.
    /// </summary>
    public class CrossSectionSet
    {
        private readonly List<CrossSection> m_sections;
        private int m_index = -1;

        internal CrossSectionSet(XElement node)
        {
            m_sections = node.Elements("CrossSection").Select(s => new CrossSection(s)).ToList();
        }

        public object Current
        {
            get { return m_sections[m_index]; }
        }

        public bool MoveNext()
        {
            m_index++;
            return m_index < m_sections.Count;
        }
    }

    /// <summary>
    /// A section window: origin is its lower-left corner; offset 0 lies |LeftOffset| to the right of
    /// it; an elevation lies (elevation - BottomElevation) * VerticalScale above it.
    /// </summary>
    public class CrossSection
    {
        private readonly XElement m_node;

        internal CrossSection(XElement node)
        {
            m_node = node;
        }

        private double Get(string name)
        {
            return DesignStore.ToDouble((string)m_node.Attribute(name));
        }

        public double InternalStation
        {
            get { return Get("station"); }
        }

        public Common.Point3d Origin
        {
            get
            {
                string[] xyz = ((string)m_node.Attribute("origin") ?? "0,0,0").Split(',');
                return new Common.Point3d(DesignStore.ToDouble(xyz[0]), DesignStore.ToDouble(xyz[1]), xyz.Length > 2 ? DesignStore.ToDouble(xyz[2]) : 0);
            }
        }

        public double LeftOffset
        {
            get { return Get("leftOffset"); }
        }

        public double RightOffset
        {
            get { return Get("rightOffset"); }
        }

        public double TopElevation
        {
            get { return Get("topElevation"); }
        }

        public double BottomElevation
        {
            get { return Get("bottomElevation"); }
        }

        /// <summary>
        /// Drawing units per unit of elevation (1 when not given).
        /// </summary>
        public double VerticalScale
        {
            get { return m_node.Attribute("verticalScale") == null ? 1 : Get("verticalScale"); }
        }

        /// <summary>
        /// A drawing point as the window's offset (X) and elevation (Y).
        /// </summary>
        public Common.Point2d ConvertPointToWindow(Common.Point3d Point)
        {
            Common.Point3d origin = Origin;
            return new Common.Point2d(Point.X - origin.X - Math.Abs(LeftOffset), BottomElevation + (Point.Y - origin.Y) / VerticalScale);
        }

        /// <summary>
        /// An offset (X) and elevation (Y) of the window as a drawing point.
        /// </summary>
        public Common.Point3d ConvertWindowToPoint(Common.Point2d Point)
        {
            Common.Point3d origin = Origin;
            return new Common.Point3d(origin.X + Math.Abs(LeftOffset) + Point.X, origin.Y + (Point.Y - BottomElevation) * VerticalScale, origin.Z);
        }
    }
}
