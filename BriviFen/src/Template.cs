/*
 * Models templates made of named points and components, loaded either from a Template XML element
 * or from spreadsheet rows. XML loading reads Points and Components children and hands each node
 * to the matching constructor. A node that fails is appended to the main form's status text and
 * skipped. The row path instead groups rows by the identifier in column 1: TemplateCollection
 * finds or creates the Template for that identifier and appends one point or component per row, in
 * row order. Errors on that path are rethrown as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace BriviFen
{
    /// <summary>
    /// A type/value pair with an optional parametric label. The XML constructor requires type and
    /// value, while the three-string constructor copies its arguments without checks.
    /// </summary>
    public class PointConstraint
    {
        public string ParaLabel;
        public string Type;
        public string Value;

        public PointConstraint(string NewType, string NewValue, string NewLabel)
        {
            Type = NewType;
            Value = NewValue;
            ParaLabel = NewLabel;
        }

        /// <summary>
        /// Missing attributes default to "", so the check below treats a missing type or value the
        /// same as an empty one.
        /// </summary>
        public PointConstraint(XmlNode ConstraintNode)
        {
            if (ConstraintNode.Name != "Constraint")
            {
                throw new InvalidDataException("Invalid Template Point Constraint Node");
            }
            
            Type = "";
            XmlAttribute typeAtt = ConstraintNode.Attributes["type"];
            if (typeAtt != null)
            {
                Type = typeAtt.Value;
            }

            Value = "";
            XmlAttribute valueAtt = ConstraintNode.Attributes["value"];
            if (valueAtt != null)
            {
                Value = valueAtt.Value;
            }

            ParaLabel = "";
            XmlAttribute labelAtt = ConstraintNode.Attributes["parametricLabel"];
            if (labelAtt != null)
            {
                ParaLabel = labelAtt.Value;
            }

            // The label may stay empty; only type and value must be present.
            if (string.IsNullOrEmpty(Type) || string.IsNullOrEmpty(Value))
            {
                throw new InvalidDataException("Invalid Template Point Constraint Node");
            }
        }
    };

    /// <summary>
    /// A template point. String fields not set by the XML constructor stay null, while the row
    /// constructor sets every one to "" or a cell value.
    /// </summary>
    public class TemplatePoint
    {
        public string Name;
        public string FeatureName;
        public string OverrideName;
        public string SuperFlag;
        public string UseAlternateSurface;
        public string AlternateSurfaceName;
        public string HorzConstraintName;
        public string HorzConstraintRange;
        public string HorzConstraintMode;
        public List<PointConstraint> Constraints;

        public TemplatePoint(XmlNode PointNode)
        {
            if (PointNode.Name != "Point")
            {
                throw new InvalidDataException("Invalid Template Point Node");
            }
            XmlAttribute nameAtt = PointNode.Attributes["name"];
            if (nameAtt == null)
            {
                throw new InvalidDataException("Invalid Template Point Node");
            }
            Name = nameAtt.Value;

            // The XML "style" attribute feeds FeatureName, and "featureName" feeds OverrideName.
            XmlAttribute styleAtt = PointNode.Attributes["style"];
            if (styleAtt != null)
            {
                FeatureName = styleAtt.Value;
            }

            XmlAttribute overrideAtt = PointNode.Attributes["featureName"];
            // An override attribute that is present but empty is stored as "", like a missing one.
            if (overrideAtt != null && !string.IsNullOrEmpty(overrideAtt.Value))
            {
                OverrideName = overrideAtt.Value;
            }
            else
            {
                OverrideName = "";
            }

            XmlAttribute superAtt = PointNode.Attributes["superelevationFlag"];
            if (superAtt != null)
            {
                SuperFlag = superAtt.Value;
            }

            // includeInSubgrade is stored as UseAlternateSurface and subgradeName as
            // AlternateSurfaceName.
            XmlAttribute horzAtt = PointNode.Attributes["includeInSubgrade"];
            if (horzAtt != null)
            {
                UseAlternateSurface = horzAtt.Value;
            }

            XmlAttribute subgradeAtt = PointNode.Attributes["subgradeName"];
            if (subgradeAtt != null)
            {
                AlternateSurfaceName = subgradeAtt.Value;
            }

            XmlAttribute horzConstAtt = PointNode.Attributes["styleConstraintName"];
            if (horzConstAtt != null)
            {
                HorzConstraintName = horzConstAtt.Value;
            }

            XmlAttribute horzRangeAtt = PointNode.Attributes["styleConstraintRange"];
            if (horzRangeAtt != null)
            {
                HorzConstraintRange = horzRangeAtt.Value;
            }

            XmlAttribute horzModeAtt = PointNode.Attributes["styleConstraintMode"];
            if (horzModeAtt != null)
            {
                HorzConstraintMode = horzModeAtt.Value;
            }

            // Constraint children are read in document order and at most two are kept. A
            // constraint that throws is logged with this point's name and does not count toward
            // the two. Example: children bad, good, good, good leave the first logged, keep the
            // second and third, and stop before the fourth.
            Constraints = new List<PointConstraint>();
            foreach (XmlNode constNode in PointNode.ChildNodes)
            {
                if (constNode.Name == "Constraint")
                {
                    try
                    {
                        PointConstraint newConst = new PointConstraint(constNode);
                        Constraints.Add(newConst);
                        if (Constraints.Count == 2)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Status lines are appended with CRLF, so each failure gets its own line
                        // in the status text.
                        Program.MainForm.txtStatus.Text = Program.MainForm.txtStatus.Text + ex.Message + " under Template Point " + this.Name + "\r\n";
                    }
                }
            }
        }

        /// <summary>
        /// Row layout: columns 4 to 10 hold the point fields, 11 to 13 the first constraint's type,
        /// value and label, and 14 to 16 the second's. Columns 1 to 3 are not read here.
        /// </summary>
        public TemplatePoint(IXLRow PointRow)
        {
            Name = "";
            FeatureName = "";
            OverrideName = "";
            SuperFlag = "";
            UseAlternateSurface = "";
            AlternateSurfaceName = "";
            HorzConstraintName = "";
            HorzConstraintRange = "";
            HorzConstraintMode = "";
            Constraints = new List<PointConstraint>();
            
            Name = PointRow.Cell(4).Value.ToString();
            FeatureName = PointRow.Cell(5).Value.ToString();
            OverrideName = PointRow.Cell(6).Value.ToString();
            SuperFlag = PointRow.Cell(7).Value.ToString();
            AlternateSurfaceName = PointRow.Cell(8).Value.ToString();
            // UseAlternateSurface becomes "true" only when a surface name is given and otherwise
            // stays "". HorzConstraintMode becomes "Horizontal" only when a constraint name is
            // given.
            if (!string.IsNullOrEmpty(AlternateSurfaceName))
            {
                UseAlternateSurface = "true";
            }

            HorzConstraintName = PointRow.Cell(9).Value.ToString();
            HorzConstraintRange = PointRow.Cell(10).Value.ToString();
            if (!string.IsNullOrEmpty(HorzConstraintName))
            {
                HorzConstraintMode = "Horizontal";
            }

            
            // Each row yields exactly two constraints. Blank cells become empty strings, because
            // this PointConstraint constructor does no validation.
            PointConstraint newConst = new PointConstraint(PointRow.Cell(11).Value.ToString(), PointRow.Cell(12).Value.ToString(), PointRow.Cell(13).Value.ToString());
            if (newConst != null)
            {
                Constraints.Add(newConst);
            }

            newConst = new PointConstraint(PointRow.Cell(14).Value.ToString(), PointRow.Cell(15).Value.ToString(), PointRow.Cell(16).Value.ToString());
            if (newConst != null)
            {
                Constraints.Add(newConst);
            }
        }
    };

    /// <summary>
    /// A template component. The XML "material" attribute feeds FeatureName and "nameOverride"
    /// feeds OverrideName. Fields whose attributes are missing stay null on the XML path.
    /// </summary>
    public class TemplateComponent
    {
        public string Name;
        public string FeatureName;
        public string OverrideName;
        public string Description;
        public string ParentComponentName;
        public string ExcludeFromMesh;
        public string Type;
        public string CloseShape;

        public TemplateComponent(XmlNode ComponentNode)
        {
            if (ComponentNode.Name != "Component")
            {
                throw new InvalidDataException("Invalid Template Component Node");
            }
            XmlAttribute nameAtt = ComponentNode.Attributes["name"];
            if (nameAtt == null)
            {
                throw new InvalidDataException("Invalid Template Component Node");
            }
            Name = nameAtt.Value;

            XmlAttribute materialAtt = ComponentNode.Attributes["material"];
            if (materialAtt != null)
            {
                FeatureName = materialAtt.Value;
            }

            XmlAttribute overrideAtt = ComponentNode.Attributes["nameOverride"];
            if (overrideAtt != null && !string.IsNullOrEmpty(overrideAtt.Value))
            {
                OverrideName = overrideAtt.Value;
            }
            else
            {
                OverrideName = "";
            }

            XmlAttribute descAtt = ComponentNode.Attributes["description"];
            if (descAtt != null)
            {
                Description = descAtt.Value;
            }

            XmlAttribute parentAtt = ComponentNode.Attributes["parentComponent"];
            if (parentAtt != null)
            {
                ParentComponentName = parentAtt.Value;
            }

            XmlAttribute excludeAtt = ComponentNode.Attributes["excludeFromTopBottomMesh"];
            if (excludeAtt != null)
            {
                ExcludeFromMesh = excludeAtt.Value;
            }

            XmlAttribute typeAtt = ComponentNode.Attributes["type"];
            if (typeAtt != null)
            {
                Type = typeAtt.Value;
            }

            XmlAttribute closeAtt = ComponentNode.Attributes["isClosed"];
            if (closeAtt != null)
            {
                CloseShape = closeAtt.Value;
            }
        }


        public TemplateComponent(IXLRow ComponentRow)
        {
            // Rows reporting fewer than 11 cells are rejected before columns 4 through 11 are
            // read.
            if (ComponentRow.CellCount() < 11)
            {
                throw new InvalidDataException("Invalid Component Row, not enough columns");
            }

            Name = "";
            FeatureName = "";
            OverrideName = "";
            Description = "";
            ParentComponentName = "";
            ExcludeFromMesh = "";
            Type = "";
            CloseShape = "";
            
            Name = ComponentRow.Cell(4).Value.ToString();
            FeatureName = ComponentRow.Cell(5).Value.ToString();
            OverrideName = ComponentRow.Cell(6).Value.ToString();
            Description = ComponentRow.Cell(7).Value.ToString();
            ParentComponentName = ComponentRow.Cell(8).Value.ToString();
            ExcludeFromMesh = ComponentRow.Cell(9).Value.ToString();
            Type = ComponentRow.Cell(10).Value.ToString();
            CloseShape = ComponentRow.Cell(11).Value.ToString();
        }
    };

    /// <summary>
    /// A template identified within a TemplateCollection by OID. The single-argument constructor
    /// builds an empty shell for row-based loading, leaving Path and the descriptive fields as "".
    /// </summary>
    public class Template
    {
        public string OID;
        public string Path;
        public string Name;
        public string Description;
        public string PropertiesLink;
        public List<TemplatePoint> Points;
        public List<TemplateComponent> Components;

        public Template(string NewOID)
        {
            OID = NewOID;
            Path = "";
            Name = "";
            Description = "";
            PropertiesLink = "";
            Points = new List<TemplatePoint>();
            Components = new List<TemplateComponent>();
        }

        /// <summary>
        /// OID, Description and PropertiesLink stay null when their attributes are absent. A later
        /// Add of another template with a null OID is then refused as a duplicate.
        /// </summary>
        public Template(XmlNode TemplateNode, string TemplatePath)
        {
            if (TemplateNode.Name != "Template")
            {
                throw new InvalidDataException("Invalid Template Node");
            }

            XmlAttribute nameAtt = TemplateNode.Attributes["name"];
            if (nameAtt == null)
            {
                throw new InvalidDataException("Invalid Template Node");
            }
            Name = nameAtt.Value;

            XmlAttribute oidAtt = TemplateNode.Attributes["oid"];
            if (oidAtt != null)
            {
                OID = oidAtt.Value;
            }

            XmlAttribute descAtt = TemplateNode.Attributes["description"];
            if (descAtt != null)
            {
                Description = descAtt.Value;
            }

            XmlAttribute propAtt = TemplateNode.Attributes["propertiesLink"];
            if (propAtt != null)
            {
                PropertiesLink = propAtt.Value;
            }
            Path = TemplatePath;

            Points = new List<TemplatePoint>();
            Components = new List<TemplateComponent>();

            // Child elements other than Points and Components are ignored. Inside those two, every
            // child node reaches a constructor, so a node with another name, such as a comment
            // named #comment, throws and is logged.
            foreach (XmlNode childNode in TemplateNode.ChildNodes)
            {
                if (childNode.Name == "Points")
                {
                    foreach (XmlNode pointNode in childNode.ChildNodes)
                    {
                        try
                        {

                            TemplatePoint newPoint = new TemplatePoint(pointNode);
                            Points.Add(newPoint);
                        }
                        catch (Exception ex)
                        {
                            Program.MainForm.txtStatus.Text = Program.MainForm.txtStatus.Text + ex.Message + "\r\n";
                        }
                    }
                }
                else if (childNode.Name == "Components")
                {
                    foreach (XmlNode componentNode in childNode.ChildNodes)
                    {
                        try
                        {
                            // A bad component is logged and skipped, as a bad point is.
                            TemplateComponent newComponent = new TemplateComponent(componentNode);
                            Components.Add(newComponent);
                        }
                        catch (Exception ex)
                        {
                            Program.MainForm.txtStatus.Text = Program.MainForm.txtStatus.Text + ex.Message + "\r\n";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name. With duplicate names the first one added
        /// wins, and the result is null when nothing matches.
        /// </summary>
        public TemplatePoint FindPoint(string PointName)
        {
            foreach (TemplatePoint point in Points)
            {
                if (point.Name == PointName)
                {
                    return point;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as FindPoint, over components.
        /// </summary>
        public TemplateComponent FindComponent(string ComponentName)
        {
            foreach (TemplateComponent component in Components)
            {
                if (component.Name == ComponentName)
                {
                    return component;
                }
            }
            return null;
        }
    };

    /// <summary>
    /// Holds Templates in CollectionBase's untyped list and casts them on the way out. Both
    /// indexers return null rather than throwing when nothing is found.
    /// </summary>
    public class TemplateCollection : CollectionBase
    {
        public Template this[int Index]
        {
            get
            {
                // An out-of-range index, negative or at least Count, yields null.
                if (Index > -1 && Index < this.List.Count)
                {
                    return (Template)this.List[Index];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Linear scan for the first template whose OID equals the key exactly.
        /// </summary>
        public Template this[string OID]
        {
            get
            {
                for (int i = 0; i < this.List.Count; i++)
                {
                    if (((Template)this.List[i]).OID == OID)
                    {
                        return ((Template)this.List[i]);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The OID acts as a unique key. A duplicate returns false and leaves the existing template
        /// untouched, so rows never replace an already loaded template.
        /// </summary>
        public bool Add(Template TemplateToAdd)
        {
            for (int i = 0; i < this.List.Count; i++)
            {
                if (((Template)this.List[i]).OID == TemplateToAdd.OID)
                {
                    return false;
                }
            }

            this.List.Add(TemplateToAdd);

            return true;
        }

        /// <summary>
        /// Rows with an empty column 1, or one without a '{', are skipped silently rather than
        /// raising an error. Example: rows with OIDs X, Y, X create templates X then Y, and X ends
        /// up with the first and third rows' points in that order.
        /// </summary>
        public void AddPointFromExcelRow(IXLRow PointRow)
        {
            string oid = PointRow.Cell(1).Value.ToString();
            if (string.IsNullOrEmpty(oid))
            {
                return;
            }
            if (!oid.Contains('{'))
            {
                return;
            }

            // The template is created and added before the point is built. If the first row for an
            // OID fails, an empty template for that OID still remains in the collection.
            Template template = this[oid];
            if (template == null)
            {
                template = new Template(oid);
                this.Add(template);
            }

            if (template != null)
            {
                try
                {
                    TemplatePoint newPoint = new TemplatePoint(PointRow);
                    template.Points.Add(newPoint);
                }
                catch (Exception ex)
                {
                    // Only the message is carried into the new InvalidDataException.
                    throw new InvalidDataException(ex.Message);
                }
            }
        }

        /// <summary>
        /// Mirrors AddPointFromExcelRow for components. Here the TemplateComponent constructor can
        /// also fail on a row that reports too few cells.
        /// </summary>
        public void AddComponentFromExcelRow(IXLRow ComponentRow)
        {
            string oid = ComponentRow.Cell(1).Value.ToString();
            if (string.IsNullOrEmpty(oid))
            {
                return;
            }
            if (!oid.Contains('{'))
            {
                return;
            }

            Template template = this[oid];
            if (template == null)
            {
                template = new Template(oid);
                this.Add(template);
            }

            if (template != null)
            {
                try
                {
                    TemplateComponent newComp = new TemplateComponent(ComponentRow);
                    template.Components.Add(newComp);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(ex.Message);
                }
            }
        }
    };
}
