/*
 * Loads road template definitions and a point name list from either an InRoads MELMELIN XML file
 * or a five-sheet Excel workbook, and writes edited values back into an existing MELMELIN file.
 * The XML constructor walks Category trees into Templates and reads PointList entries. The Excel
 * constructor fills the same Templates and PointList from worksheets by position.
 * MergeIntoMelmelinFile reads a MELMELIN file, rewrites template, point, component and point-list
 * attributes from this object's data, adds and removes point list entries, and writes a side file
 * that replaces the original. Failures on single template nodes or workbook rows are appended to
 * the main form's status box, and reading carries on past them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace BriviFen
{
    /// <summary>
    /// Container for all Template and PointList data in an MELMELIN file
    /// </summary>
    public class MELMELINData
    {
        /// <summary>
        /// Path and file name of source MELMELIN file; if data was loaded from Excel, this will be the name of the Excel file
        /// </summary>
        public string SourceFileName;
        /// <summary>
        /// Units used in MELMELIN file - usually Imperial or Metric
        /// </summary>
        public string Units;
        /// <summary>
        /// Collection of all Templates
        /// </summary>
        public TemplateCollection Templates;
        /// <summary>
        /// List of all Point Names
        /// </summary>
        public List<PointListEntry> PointList;

        /// <summary>
        /// Change counters for one merge. MergeIntoMelmelinFile resets all six to zero,
        /// UpdateTemplatesRecursive and the point list pass raise them, and the totals are shown in
        /// the status box after the merged file is written. A template, point or component counts
        /// once however many of its attributes changed.
        /// </summary>
        private int _UpdatedTemplates = 0;
        private int _UpdatedTmplCmps = 0;
        private int _UpdatedTmplPnts = 0;
        private int _UpdatedPntNames = 0;
        private int _AddedPntNames = 0;
        private int _RemovedPntNames = 0;

        /// <summary>
        /// Reads in Template and PointList data from an MELMELIN file
        /// </summary>
        /// <param name="MelmelinFileName">File path and name of MELMELIN file to be read</param>
        public MELMELINData(string MelmelinFileName)
        {
            // This check sits outside the try block, so a missing file reaches the caller as
            // FileNotFoundException rather than being wrapped as a FileLoadException.
            if (!File.Exists(MelmelinFileName))
            {
                throw new FileNotFoundException("MELMELIN File not found: " + MelmelinFileName);
            }
            SourceFileName = MelmelinFileName;
            Templates = new TemplateCollection();
            PointList = new List<PointListEntry>();
            // Fragment conformance lets the reader accept content that is not one well-formed
            // document. Whitespace and comment nodes are dropped so that FirstChild and ChildNodes
            // below see element nodes rather than indentation or comments.
            XmlReaderSettings xmlSettings = new XmlReaderSettings();
            xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;
            xmlSettings.IgnoreWhitespace = true;
            xmlSettings.IgnoreComments = true;
            // xDoc serves only as the owner document of the nodes that ReadNode creates; the
            // InRoads node is never inserted into it.
            XmlDocument xDoc = new XmlDocument();
            try
            {
                using (XmlReader xmlReader = XmlReader.Create(MelmelinFileName, xmlSettings))
                {
                    // ReadToFollowing moves to the first InRoads element anywhere in the file, and
                    // ReadNode loads that element with its whole subtree. If there is no InRoads
                    // element, the reader is at end of file, ReadNode gives null, and that case
                    // becomes a FormatException.
                    xmlReader.ReadToFollowing("InRoads");
                    XmlNode iRoadsNode = xDoc.ReadNode(xmlReader);
                    if (iRoadsNode == null)
                    {
                        throw new FormatException("Invalid MELMELIN File Format");
                    }
                    // A file without linearUnits is treated as Imperial. Whatever value ends up in
                    // Units is what MergeIntoMelmelinFile later writes into linearUnits.
                    XmlAttribute attr = iRoadsNode.Attributes["linearUnits"];
                    if (attr != null)
                    {
                        Units = attr.Value;
                    }
                    else
                    {
                        Units = "Imperial";
                    }
                    // Only the first child of InRoads is searched. Of its direct children, only
                    // Category and PointList are read, and every other element is ignored.
                    XmlNode rootNode = iRoadsNode.FirstChild;
                    if (rootNode == null)
                    {
                        throw new FormatException("Invalid MELMELIN File Format");
                    }
                    foreach (XmlNode nextNode in rootNode.ChildNodes)
                    {
                        if (nextNode.Name == "Category")
                        {
                            // Templates are collected from a top-level Category only while the
                            // collection is still empty. Once one Category yields a template,
                            // later top-level Category siblings are skipped, but a Category that
                            // yields none lets the next one be tried.
                            if (Templates.Count <= 0)
                            {
                                // The template path begins with the MELMELIN file name, and nested
                                // category names are added below it.
                                string path = Path.GetFileName(MelmelinFileName);
                                // An exception escaping CollectTemplates is reported and the loop
                                // moves on. Templates added before the failure stay in the
                                // collection.
                                try
                                {
                                    CollectTemplates(nextNode, path, ref Templates);
                                }
                                catch (Exception ex)
                                {
                                    // All per-node messages go to the main form's status text box,
                                    // so loading relies on that form already existing.
                                    Program.MainForm.txtStatus.Text += ex.Message + "\r\n";
                                }
                            }
                        }
                        else if (nextNode.Name == "PointList")
                        {
                            // Each child of PointList becomes one entry. A child that the
                            // PointListEntry constructor rejects is reported and skipped, so one
                            // bad entry does not stop the rest from loading.
                            foreach (XmlNode chdNode in nextNode.ChildNodes)
                            {
                                try
                                {
                                    PointListEntry newPLE = new PointListEntry(chdNode);
                                    PointList.Add(newPLE);
                                }
                                catch (Exception ex)
                                {
                                    Program.MainForm.txtStatus.Text += ex.Message + "\r\n";
                                }
                            }
                        }
                    }
                    Program.MainForm.txtStatus.Text += "Templates obtained: " + Templates.Count + "\r\n";
                }
            }
            catch (Exception ex)
            {
                // Any failure not handled per node, including the FormatException thrown above,
                // leaves here as a FileLoadException that carries only the original message. The
                // partly filled object is never returned to the caller.
                throw new FileLoadException(ex.Message);
            }

        }

        /// <summary>
        /// Reads in Template and Point Name data from an Excel format file
        /// </summary>
        /// <param name="ExcelFileName">File path and name of Excel file to be read</param>
        /// <param name="ReadPointNames">Flag indicating whether or not to read the PointNames worksheet from the Excel file</param>
        public MELMELINData(string ExcelFileName, bool ReadPointNames)
        {
            // The path must exist. Like the XML constructor, this check is outside the try block,
            // so the FileNotFoundException reaches the caller unwrapped.
            if (!File.Exists(ExcelFileName))
            {
                throw new FileNotFoundException("MELMELIN File not found: " + ExcelFileName);
            }
            SourceFileName = ExcelFileName;
            Templates = new TemplateCollection();
            PointList = new List<PointListEntry>();
            if (string.IsNullOrEmpty(SourceFileName) || !File.Exists(SourceFileName))
            {
                throw new InvalidDataException("Invalid Template Data Excel file");
            }
            try
            {
                // The workbook is opened through ClosedXML and its sheets are used by position,
                // not by name: sheet 1 holds the units, 2 the templates, 3 the template points, 4
                // the components and 5 the point names. A workbook with fewer than five sheets is
                // rejected before any data is read.
                var workbook = new ClosedXML.Excel.XLWorkbook(SourceFileName);
                if (workbook.Worksheets.Count() < 5)
                {
                    throw new InvalidDataException("Invalid Template Data Excel file (too few worksheets)");
                }
                var Info = workbook.Worksheet(1);
                var Templates_ws = workbook.Worksheet(2);
                var Points = workbook.Worksheet(3);
                var Components = workbook.Worksheet(4);
                var pointNamesSheet = workbook.Worksheet(5);
                // Only the exact text Metric in cell A2 of the first sheet selects Metric. Any
                // other text, including an empty cell or a different case such as metric, gives
                // Imperial.
                if (Info.Row(2).Cell(1).Value.ToString() == "Metric")
                {
                    Units = "Metric";
                }
                else
                {
                    Units = "Imperial";
                }
                foreach (ClosedXML.Excel.IXLRow row in Templates_ws.Rows())
                {
                    // skip header row
                    if (row.RowNumber() <= 1)
                    {
                        continue;
                    }
                    // Column A holds the template OID, column D the description and column E the
                    // properties link. Columns B and C are not read here.
                    string tOID = row.Cell(1).Value.ToString();
                    // An OID only needs to contain an opening brace somewhere to be accepted. The
                    // first row that fails this test ends the loop, so every later row is ignored,
                    // even one whose OID contains a brace.
                    if (string.IsNullOrEmpty(tOID) || !tOID.Contains('{'))
                    {
                        // stop looking for templates after the 1st blank OID is found - or the first OID without an open brace
                        // This will eliminate templates in the spreadsheet that are there to host an example of how 
                        // to format a set of formulas for template selection
                        break;
                    }
                    // A repeated OID reuses the template already in the collection, so a later row
                    // overwrites the description and link of an earlier one instead of adding a
                    // second template. A null from the indexer is taken to mean the OID is not yet
                    // present.
                    Template newTmpl = Templates[tOID];
                    if (newTmpl == null)
                    {
                        newTmpl = new Template(tOID);
                        Templates.Add(newTmpl);
                    }
                    if (newTmpl != null)
                    {
                        newTmpl.Description = row.Cell(4).Value.ToString();
                        newTmpl.PropertiesLink = row.Cell(5).Value.ToString();
                    }
                }
                // Template rows are all read before the point and component sheets. Each later row
                // is handed to the collection, and a row that throws is reported with its sheet
                // row number while the loop continues.
                foreach (ClosedXML.Excel.IXLRow row in Points.Rows())
                {
                    // skip header row
                    if (row.RowNumber() <= 1)
                    {
                        continue;
                    }
                    try
                    {
                        Templates.AddPointFromExcelRow(row);
                    }
                    catch (Exception ex)
                    {
                        Program.MainForm.txtStatus.Text += "Error adding Point data from row " + row.RowNumber() + ": " + ex.Message + "\r\n";
                    }
                }
                foreach (ClosedXML.Excel.IXLRow row in Components.Rows())
                {
                    // skip header row
                    if (row.RowNumber() <= 1)
                    {
                        continue;
                    }
                    try
                    {
                        Templates.AddComponentFromExcelRow(row);
                    }
                    catch (Exception ex)
                    {
                        Program.MainForm.txtStatus.Text += "Error adding Component data from row " + row.RowNumber() + ": " + ex.Message + "\r\n";
                    }
                }
                // Point name rows go through AddPointNameFromExcelRow. A row that fails there with
                // a message is reported with its row number, and the remaining rows are still
                // read.
                foreach (ClosedXML.Excel.IXLRow row in pointNamesSheet.Rows())
                {
                    // skip header row
                    if (row.RowNumber() <= 1)
                    {
                        continue;
                    }
                    try
                    {
                        AddPointNameFromExcelRow(row);
                    }
                    catch (Exception ex)
                    {
                        Program.MainForm.txtStatus.Text += "Error adding Point Name from row " + row.RowNumber() + ": " + ex.Message + "\r\n";
                    }
                }
            }
            catch (Exception ex)
            {
                // Row errors are reported above; a workbook that can't be read reaches the caller,
                // so nothing is merged from it.
                throw new InvalidDataException("Error reading Template Data from Excel file: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one PointListEntry from a worksheet row and appends it to PointList. A failure
        /// with a non-empty message is rethrown as InvalidDataException so the caller's per-row
        /// report can show it. A failure whose message is null or empty is swallowed, so that row
        /// is skipped with no status text.
        /// </summary>
        private void AddPointNameFromExcelRow(ClosedXML.Excel.IXLRow PointNameRow)
        {
            try
            {
                PointListEntry pnt = new PointListEntry(PointNameRow);
                PointList.Add(pnt);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    throw new InvalidDataException(ex.Message);
                }
            }
        }
        /// <summary>
        /// Walks nested Category nodes depth first, building a backslash-separated path from the
        /// category names; for example a file "a.melmelin" with categories Root, Roads, Urban gives
        /// "a.melmelin\Roads\Urban".
        /// </summary>
        private void CollectTemplates(XmlNode CategoryNode, string Path, ref TemplateCollection TemplateList)
        {
            if (CategoryNode.Name == "Category")
            {
                // A Category with no name attribute is skipped entirely, including its templates
                // and nested categories. A Category named Root adds nothing to the path, so
                // templates directly under it keep the bare file name as their path.
                XmlAttribute attr = CategoryNode.Attributes["name"];
                if (attr != null)
                {
                    if (attr.Value != "Root")
                    {
                        // Path is a value parameter, so appending here affects only this call and
                        // the calls it makes. For example, with Root containing Roads, and Roads
                        // containing Urban and Rural, the Rural call starts from a.melmelin\Roads
                        // and gives a.melmelin\Roads\Rural, not a.melmelin\Roads\Urban\Rural.
                        Path += "\\" + attr.Value;
                    }
                    foreach (XmlNode childnode in CategoryNode.ChildNodes)
                    {
                        if (childnode.Name == "Template")
                        {
                            try
                            {
                                // A Template node that the Template constructor rejects is
                                // reported and skipped; the remaining children of this category
                                // are still read.
                                Template newTmpl = new Template(childnode, Path);
                                TemplateList.Add(newTmpl);
                            }
                            catch (Exception ex)
                            {
                                Program.MainForm.txtStatus.Text += ex.Message + "\r\n";
                            }
                        }
                        else if (childnode.Name == "Category")
                        {
                            // Children are visited in document order, so templates are added depth
                            // first: a subcategory's templates come before any templates the
                            // parent lists after that subcategory.
                            CollectTemplates(childnode, Path, ref TemplateList);
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Walks a Category tree of the cloned document and rewrites attributes of each Template
        /// node whose oid is found in Templates, taking the in-memory values as the ones to keep.
        /// Templates, points and components that are not found by oid or name are left as they are.
        /// No Template, Point or Component node is ever added or removed, only attributes. The
        /// nodes passed in are edited in place, and new attributes are created through xmlDoc so
        /// that they belong to the same document as those nodes.
        /// </summary>
        private void UpdateTemplatesRecursive(XmlNode CategoryNode, XmlDocument xmlDoc)
        {
            if (CategoryNode.Name == "Category")
            {
                foreach (XmlNode childnode in CategoryNode.ChildNodes)
                {
                    if (childnode.Name == "Category")
                    {
                        UpdateTemplatesRecursive(childnode, xmlDoc);
                    }
                    else if (childnode.Name == "Template")
                    {
                        // Updated counts the template once if its description or properties link
                        // changed. Point and component changes are counted separately and never
                        // set this flag.
                        bool Updated = false;
                        XmlAttribute attr = childnode.Attributes["oid"];
                        if (attr != null)
                        {
                            // Templates is keyed by oid, the same text that column A of the
                            // template sheet supplies. A file node is updated only when its oid
                            // attribute matches that text exactly.
                            Template tmpl = Templates[attr.Value];
                            if (tmpl != null)
                            {
                                // Description and propertiesLink are overwritten only when the
                                // attribute already exists. An absent attribute is not created,
                                // even when the in-memory value is non-empty.
                                XmlAttribute tmpAttr = childnode.Attributes["description"];
                                if (tmpAttr != null)
                                {
                                    if (tmpAttr.Value != tmpl.Description)
                                    {
                                        tmpAttr.Value = tmpl.Description;
                                        Updated = true;
                                    }
                                }
                                tmpAttr = childnode.Attributes["propertiesLink"];
                                if (tmpAttr != null)
                                {
                                    if (tmpAttr.Value != tmpl.PropertiesLink)
                                    {
                                        tmpAttr.Value = tmpl.PropertiesLink;
                                        Updated = true;
                                    }
                                }
                                if (Updated)
                                {
                                    _UpdatedTemplates++;
                                }
                                // Only the Points and Components children of the template are
                                // visited; any other child element stays unchanged.
                                foreach (XmlNode listNode in childnode.ChildNodes)
                                {
                                    if (listNode.Name == "Points")
                                    {
                                        foreach (XmlNode pntNode in listNode.ChildNodes)
                                        {
                                            bool PointUpdated = false;

                                            attr = pntNode.Attributes["name"];
                                            if (attr != null)
                                            {
                                                // Points are matched by their name attribute through
                                                // FindPoint. A point node without a name, or with no
                                                // match, is left as is and is not counted.
                                                TemplatePoint tmplPnt = tmpl.FindPoint(attr.Value);
                                                if (tmplPnt != null)
                                                {
                                                    // The XML style attribute is compared with the
                                                    // point's FeatureName, and the XML featureName
                                                    // attribute with its OverrideName. The attribute
                                                    // names in the file differ from the model's names,
                                                    // so this mapping has to be kept when fields are
                                                    // added.
                                                    XmlAttribute xmlAttr = pntNode.Attributes["style"];
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != tmplPnt.FeatureName)
                                                        {
                                                            xmlAttr.Value = tmplPnt.FeatureName;
                                                            PointUpdated = true;
                                                        }
                                                    }

                                                    //Override Name
                                                    xmlAttr = pntNode.Attributes["featureName"];
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != tmplPnt.OverrideName)
                                                        {
                                                            xmlAttr.Value = tmplPnt.OverrideName;
                                                            PointUpdated = true;
                                                        }
                                                    }

                                                    // Super Flag
                                                    xmlAttr = pntNode.Attributes["superelevationFlag"];
                                                    // superelevationFlag is removed when the in-memory
                                                    // flag is empty, overwritten when it differs, and
                                                    // created when it is absent and the flag is
                                                    // non-empty. After a removal, xmlAttr still refers
                                                    // to the detached attribute, so the creation step
                                                    // below does not add it back.
                                                    if (xmlAttr != null)
                                                    {
                                                        if (tmplPnt.SuperFlag == "")
                                                        {
                                                            pntNode.Attributes.Remove(xmlAttr);
                                                            PointUpdated = true;
                                                        }
                                                        else
                                                        {
                                                            if (xmlAttr.Value != tmplPnt.SuperFlag)
                                                            {
                                                                xmlAttr.Value = tmplPnt.SuperFlag;
                                                                PointUpdated = true;
                                                            }
                                                        }
                                                    }

                                                    // xmlAttr is null here only when the point node had
                                                    // no superelevationFlag at all. In that case a point
                                                    // whose model flag is non-empty gains the attribute
                                                    // with that flag as its value.
                                                    if (xmlAttr == null)
                                                    {
                                                        if (tmplPnt.SuperFlag != "")
                                                        {
                                                            XmlAttribute newAttr = xmlDoc.CreateAttribute("superelevationFlag");
                                                            newAttr.Value = tmplPnt.SuperFlag;
                                                            pntNode.Attributes.Append(newAttr);
                                                            PointUpdated = true;
                                                        }
                                                    }

                                                    // Alt Surface
                                                    xmlAttr = pntNode.Attributes["subgradeName"];
                                                    // subgradeName is rewritten only when it is already
                                                    // present and different. includeInSubgrade is
                                                    // adjusted only in that case: true when the new
                                                    // alternate surface name is non-empty, false when it
                                                    // is empty. That adjustment does not by itself mark
                                                    // the point as updated, and an unchanged
                                                    // subgradeName leaves includeInSubgrade alone.
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != tmplPnt.AlternateSurfaceName)
                                                        {
                                                            xmlAttr.Value = tmplPnt.AlternateSurfaceName;
                                                            PointUpdated = true;

                                                            xmlAttr = pntNode.Attributes["includeInSubgrade"];
                                                            if (xmlAttr != null)
                                                            {
                                                                if (tmplPnt.AlternateSurfaceName != "")
                                                                {
                                                                    xmlAttr.Value = "true";
                                                                }
                                                                else
                                                                {
                                                                    xmlAttr.Value = "false";
                                                                }
                                                            }
                                                        }
                                                    }

                                                    //Horizontal Constraint
                                                    //Constraint Name
                                                    xmlAttr = pntNode.Attributes["styleConstraintName"];
                                                    // styleConstraintName is rewritten when present.
                                                    // When it is absent and the model has a constraint
                                                    // name, both styleConstraintName and
                                                    // styleConstraintMode set to Horizontal are
                                                    // appended. An existing styleConstraintMode is never
                                                    // read or changed.
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != tmplPnt.HorzConstraintName)
                                                        {
                                                            xmlAttr.Value = tmplPnt.HorzConstraintName;
                                                            PointUpdated = true;
                                                        }
                                                    }

                                                    if (xmlAttr == null && tmplPnt.HorzConstraintName != "")
                                                    {
                                                        XmlAttribute xmlAttr2 = xmlDoc.CreateAttribute("styleConstraintName");
                                                        xmlAttr2.Value = tmplPnt.HorzConstraintName;
                                                        pntNode.Attributes.Append(xmlAttr2);
                                                        xmlAttr2 = xmlDoc.CreateAttribute("styleConstraintMode");
                                                        xmlAttr2.Value = "Horizontal";
                                                        pntNode.Attributes.Append(xmlAttr2);
                                                        PointUpdated = true;
                                                    }

                                                    //Constraint Range
                                                    xmlAttr = pntNode.Attributes["styleConstraintRange"];
                                                    if (xmlAttr != null)
                                                    {
                                                        // The range is compared as numbers, so 2 and 2.0
                                                        // count as equal and the file text is kept. A
                                                        // differing value is written back as the model's
                                                        // text. Text that does not parse as a number throws,
                                                        // which ends the whole merge through the catch
                                                        // around the writer.
                                                        if (double.Parse(xmlAttr.Value) != double.Parse(tmplPnt.HorzConstraintRange))
                                                        {
                                                            xmlAttr.Value = tmplPnt.HorzConstraintRange;
                                                            PointUpdated = true;
                                                        }
                                                    }

                                                    // A missing range attribute is created only from a
                                                    // non-empty model range. Unlike the constraint name,
                                                    // no mode attribute is added alongside it.
                                                    if (xmlAttr == null && tmplPnt.HorzConstraintRange != "")
                                                    {
                                                        XmlAttribute xmlAttr2 = xmlDoc.CreateAttribute("styleConstraintRange");
                                                        xmlAttr2.Value = tmplPnt.HorzConstraintRange;
                                                        pntNode.Attributes.Append(xmlAttr2);
                                                        PointUpdated = true;
                                                    }

                                                    //Horizontal Constraint Elevation
                                                    int cnt = -1;
                                                    // Constraint child nodes are paired with
                                                    // tmplPnt.Constraints by position. cnt starts at -1
                                                    // and is raised before use, so the first Constraint
                                                    // node uses index 0. With three Constraint nodes and
                                                    // two model constraints, the third node breaks the
                                                    // loop, and any later Constraint nodes keep their
                                                    // values.
                                                    foreach (XmlNode pntChd in pntNode.ChildNodes)
                                                    {
                                                        if (pntChd.Name == "Constraint")
                                                        {
                                                            cnt++;
                                                            if (cnt > tmplPnt.Constraints.Count - 1)
                                                            {
                                                                // bad format in excel row
                                                                break;
                                                            }
                                                            //Constraint Value
                                                            xmlAttr = pntChd.Attributes["value"];
                                                            if (xmlAttr != null)
                                                            {
                                                                // Constraint values are compared numerically, like
                                                                // the range, and text that does not parse throws in
                                                                // the same way.
                                                                if (double.Parse(xmlAttr.Value) != double.Parse(tmplPnt.Constraints[cnt].Value))
                                                                {
                                                                    xmlAttr.Value = tmplPnt.Constraints[cnt].Value;
                                                                    PointUpdated = true;
                                                                }
                                                            }

                                                            //Para With Grade Percentage
                                                            xmlAttr = pntChd.Attributes["parametricLabel"];
                                                            // parametricLabel is rewritten when present and
                                                            // created when absent if the model label is
                                                            // non-empty. It is never removed, so clearing the
                                                            // label in the model leaves an empty attribute in
                                                            // the file.
                                                            if (xmlAttr != null)
                                                            {
                                                                if (xmlAttr.Value != tmplPnt.Constraints[cnt].ParaLabel)
                                                                {
                                                                    xmlAttr.Value = tmplPnt.Constraints[cnt].ParaLabel;
                                                                    PointUpdated = true;
                                                                }
                                                            }
                                                            if (xmlAttr == null && tmplPnt.Constraints[cnt].ParaLabel != "")
                                                            {
                                                                XmlAttribute xmlAttr2 = xmlDoc.CreateAttribute("parametricLabel");
                                                                xmlAttr2.Value = tmplPnt.Constraints[cnt].ParaLabel;
                                                                pntChd.Attributes.Append(xmlAttr2);
                                                                PointUpdated = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // A point counts once no matter how many of its
                                            // attributes or constraints changed.
                                            if (PointUpdated)
                                            {
                                                _UpdatedTmplPnts++;
                                            }
                                        }
                                    }
                                    else if (listNode.Name == "Components")
                                    {
                                        foreach (XmlNode cmpNode in listNode.ChildNodes)
                                        {
                                            bool CmpUpdated = false;

                                            attr = cmpNode.Attributes["name"];
                                            if (attr != null)
                                            {
                                                // Components are matched by name through
                                                // FindComponent. The XML material attribute carries
                                                // the component's FeatureName, and nameOverride
                                                // carries its OverrideName.
                                                TemplateComponent tmplCmp = tmpl.FindComponent(attr.Value);
                                                if (tmplCmp != null)
                                                {
                                                    XmlAttribute xmlAttr = cmpNode.Attributes["material"];
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != tmplCmp.FeatureName)
                                                        {
                                                            xmlAttr.Value = tmplCmp.FeatureName;
                                                            CmpUpdated = true;
                                                        }
                                                    }

                                                    //Name Override
                                                    xmlAttr = cmpNode.Attributes["nameOverride"];
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != tmplCmp.OverrideName)
                                                        {
                                                            xmlAttr.Value = tmplCmp.OverrideName;
                                                            CmpUpdated = true;
                                                        }
                                                    }

                                                    //Description
                                                    xmlAttr = cmpNode.Attributes["description"];
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != tmplCmp.Description)
                                                        {
                                                            xmlAttr.Value = tmplCmp.Description;
                                                            CmpUpdated = true;
                                                        }
                                                    }

                                                    //Parent Component
                                                    xmlAttr = cmpNode.Attributes["parentComponent"];
                                                    // parentComponent follows the same pattern as
                                                    // superelevationFlag: removed when the model has no
                                                    // parent, updated when it differs, and appended when
                                                    // missing and the model names one. Here the append
                                                    // is in an else branch, so a just-removed attribute
                                                    // is never recreated.
                                                    if (xmlAttr != null)
                                                    {
                                                        if (tmplCmp.ParentComponentName == "")
                                                        {
                                                            cmpNode.Attributes.Remove(xmlAttr);
                                                            CmpUpdated = true;

                                                        }
                                                        else
                                                        {
                                                            if (xmlAttr.Value != tmplCmp.ParentComponentName)
                                                            {
                                                                xmlAttr.Value = tmplCmp.ParentComponentName;
                                                                CmpUpdated = true;
                                                            }
                                                        }
                                                    }
                                                    else if (tmplCmp.ParentComponentName != "")
                                                    {
                                                        XmlAttribute newAttr = xmlDoc.CreateAttribute("parentComponent");
                                                        newAttr.Value = tmplCmp.ParentComponentName;
                                                        cmpNode.Attributes.Append(newAttr);
                                                        CmpUpdated = true;
                                                    }

                                                    //Exclude From Mesh
                                                    xmlAttr = cmpNode.Attributes["excludeFromTopBottomMesh"];
                                                    if (xmlAttr != null)
                                                    {
                                                        // Both sides are parsed as booleans, so True and
                                                        // true count as equal and nothing is written. When
                                                        // they differ, the file gets lowercase true or
                                                        // false. Text that bool.Parse cannot read throws and
                                                        // ends the merge.
                                                        if (bool.Parse(xmlAttr.Value) != bool.Parse(tmplCmp.ExcludeFromMesh))
                                                        {
                                                            if (tmplCmp.ExcludeFromMesh == "True")
                                                            {
                                                                xmlAttr.Value = "true";
                                                            }
                                                            else
                                                            {
                                                                xmlAttr.Value = "false";
                                                            }
                                                            CmpUpdated = true;
                                                        }
                                                    }

                                                    //Close Shape
                                                    xmlAttr = cmpNode.Attributes["isClosed"];
                                                    if (xmlAttr != null)
                                                    {
                                                        // isClosed is handled the same way, taking its value
                                                        // from CloseShape.
                                                        if (bool.Parse(xmlAttr.Value) != bool.Parse(tmplCmp.CloseShape))
                                                        {
                                                            if (tmplCmp.CloseShape == "True")
                                                            {
                                                                xmlAttr.Value = "true";
                                                            }
                                                            else
                                                            {
                                                                xmlAttr.Value = "false";
                                                            }
                                                            CmpUpdated = true;
                                                        }
                                                    }
                                                }
                                            }
                                            if (CmpUpdated)
                                            {
                                                _UpdatedTmplCmps++;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Saves Template and Point data to a specified Excel file
        /// </summary>
        /// <param name="ExcelFileName">File path and name of Excel file to be created</param>
        public void SaveToExcel(string ExcelFileName)
        {
            // Writing is done entirely by OpenXML_Excel.SaveMelmelinDataToExcel, which receives
            // this whole object, including Units and PointList.
            OpenXML_Excel.SaveMelmelinDataToExcel(ExcelFileName, this);
        }
        /// <summary>
        /// Merges Template and PointList data from Excel back into an InRoads MELMELIN file
        /// </summary>
        /// <param name="MelmelinFileName">File path and name of MELMELIN file to be updated and overwritten</param>
        public void MergeIntoMelmelinFile(string MelmelinFileName)
        {
            // The target file must exist because it supplies the structure that is kept and is
            // also the file that gets replaced. This check throws to the caller, while later read
            // failures only reach the status box.
            if (!File.Exists(MelmelinFileName))
            {
                throw new FileNotFoundException("MELMELIN File not found: " + MelmelinFileName);
            }
            // Counters start at zero so the totals shown at the end describe this merge alone.
            _UpdatedTemplates = 0;
            _UpdatedTmplCmps = 0;
            _UpdatedTmplPnts = 0;
            _UpdatedPntNames = 0;
            _AddedPntNames = 0;
            _RemovedPntNames = 0;
            XmlReaderSettings xmlSettings = new XmlReaderSettings();
            xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;
            xmlSettings.IgnoreWhitespace = true;
            xmlSettings.IgnoreComments = true;
            // One XmlDocument owns every node that is read, cloned and created here. The
            // attributes and elements made through xmlDoc can only be appended to the cloned nodes
            // because they share this owner.
            XmlDocument xmlDoc = new XmlDocument();
            // The merged document is written to this side file first, and the original MELMELIN file is
            // only replaced after the write finishes, so a failure while building the output
            // leaves the original file untouched.
            string TempMelmelinFile = MelmelinFileName + ".xml";
            try
            {
                using (XmlReader xmlReader = XmlReader.Create(MelmelinFileName, xmlSettings))
                {
                    // The InRoads element is located and read as in the XML constructor, so the
                    // same file layout is required.
                    xmlReader.ReadToFollowing("InRoads");
                    XmlNode iRoadsNode = xmlDoc.ReadNode(xmlReader);
                    if (iRoadsNode == null)
                    {
                        throw new FormatException("Invalid MELMELIN File Format");
                    }
                    try
                    {
                        // XmlTextWriter creates or overwrites a side file named after the target
                        // with .xml appended; for example roads.melmelin becomes
                        // roads.melmelin.xml. A null encoding gives UTF-8, and Formatting.None
                        // adds no indentation.
                        using (XmlTextWriter writer = new XmlTextWriter(TempMelmelinFile, null))
                        {
                            writer.Formatting = Formatting.None;
                            // A new InRoads element is built from copies of the original
                            // attributes, with only linearUnits replaced by this object's Units. A
                            // file without linearUnits does not gain one, and no children of the
                            // original InRoads are copied here.
                            XmlNode iRoadsNode2 = xmlDoc.CreateNode(XmlNodeType.Element, iRoadsNode.Name, null);
                            foreach (XmlAttribute attr in iRoadsNode.Attributes)
                            {
                                XmlAttribute newAttr = (XmlAttribute)attr.Clone();
                                if (newAttr.Name == "linearUnits")
                                {
                                    newAttr.Value = Units;
                                }
                                iRoadsNode2.Attributes.Append(newAttr);
                            }
                            // A missing first child throws FormatException inside the writer's
                            // try, so it is reported as a write error and the original file is
                            // kept.
                            XmlNode rootNode = iRoadsNode.FirstChild;
                            if (rootNode == null)
                            {
                                throw new FormatException("Invalid MELMELIN File Format");
                            }
                            // rootNode is deep-cloned and every edit below goes to the clone. Only
                            // this first child of InRoads is placed in the output, so none of its
                            // later siblings are written.
                            XmlNode newRootNode = rootNode.Clone();
                            bool HaveTemplates = false;

                            foreach (XmlNode nextNode in newRootNode.ChildNodes)
                            {
                                // Each top-level Category of the clone is handed to
                                // UpdateTemplatesRecursive, which edits it in place.
                                if (nextNode.Name == "Category")
                                {
                                    if (!HaveTemplates)
                                    {
                                        UpdateTemplatesRecursive(nextNode, xmlDoc);
                                    }
                                }
                                else if (nextNode.Name == "PointList")
                                {
                                    // Entries to remove are gathered first and deleted after the
                                    // loop, because removing children while enumerating ChildNodes
                                    // would change the list being walked.
                                    List<XmlNode> RemoveNodes = new List<XmlNode>();
                                    foreach (XmlNode chdNode in nextNode.ChildNodes)
                                    {
                                        if (chdNode.Name == "PointListEntry")
                                        {
                                            // Each PointListEntry node is matched by name against
                                            // PointList. A match has its style rewritten if
                                            // different, and a node whose name is not in PointList
                                            // is marked for removal. Nodes without a name
                                            // attribute, and children with any other element name,
                                            // are kept.
                                            XmlAttribute attr = chdNode.Attributes["name"];
                                            if (attr != null)
                                            {
                                                PointListEntry ple = FindPointListEntry(attr.Value);
                                                if (ple != null)
                                                {
                                                    XmlAttribute xmlAttr = chdNode.Attributes["style"];
                                                    if (xmlAttr != null)
                                                    {
                                                        if (xmlAttr.Value != ple.Style)
                                                        {
                                                            xmlAttr.Value = ple.Style;
                                                            _UpdatedPntNames++;
                                                        }
                                                    }
                                                    // Imported marks an in-memory entry as already
                                                    // present in the file so that the adding loop below
                                                    // skips it. It is set whether or not the style
                                                    // changed.
                                                    ple.Imported = true;
                                                }
                                                else
                                                {
                                                    RemoveNodes.Add(chdNode);
                                                }
                                            }
                                        }
                                    }
                                    // remove deleted point list entries from PointList
                                    _RemovedPntNames = RemoveNodes.Count;
                                    foreach (XmlNode rmnode in RemoveNodes)
                                    {
                                        nextNode.RemoveChild(rmnode);
                                    }
                                    // add new point names to PointList
                                    foreach (PointListEntry ple in PointList)
                                    {
                                        // Entries not matched above are new. Each one with a
                                        // non-empty name is appended with name and style
                                        // attributes, while an entry with an empty name is skipped
                                        // and not counted.
                                        if (ple.Imported == false)
                                        {
                                            if (ple.Name != "")
                                            {
                                                XmlNode newnode = xmlDoc.CreateNode(XmlNodeType.Element, "PointListEntry", null);
                                                XmlAttribute xmlAttr = xmlDoc.CreateAttribute("name");
                                                xmlAttr.Value = ple.Name;
                                                newnode.Attributes.Append(xmlAttr);
                                                xmlAttr = xmlDoc.CreateAttribute("style");
                                                xmlAttr.Value = ple.Style;
                                                newnode.Attributes.Append(xmlAttr);
                                                nextNode.AppendChild(newnode);
                                                _AddedPntNames++;
                                            }
                                        }
                                    }
                                }
                            }
                            // The edited clone goes under the new InRoads element, which becomes
                            // the document's only child. WriteContentTo then writes just that
                            // element, so nothing that came before InRoads in the source file is
                            // carried over.
                            iRoadsNode2.AppendChild(newRootNode);
                            xmlDoc.AppendChild(iRoadsNode2);
                            xmlDoc.WriteContentTo(writer);
                            writer.Flush();
                            writer.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The return also bypasses the outer catch, so the failure is reported
                        // once, under the writing message, even when the cause was a parse or
                        // format error while editing the clone.
                        Program.MainForm.txtStatus.Text += "Error writing to MELMELIN file: " + ex.Message + "\r\n";
                        return;
                    }
                }
                // These counts are reported only once the side file is written; a failed write
                // returns above and leaves the original file in place.
                Program.MainForm.txtStatus.Text += "Templates Modified: " + _UpdatedTemplates + "\r\n";
                Program.MainForm.txtStatus.Text += "Template Points Modified: " + _UpdatedTmplPnts + "\r\n";
                Program.MainForm.txtStatus.Text += "Template Components Modified: " + _UpdatedTmplCmps + "\r\n";
                Program.MainForm.txtStatus.Text += "Point Names Modified: " + _UpdatedPntNames + "\r\n";
                Program.MainForm.txtStatus.Text += "Point Names Removed: " + _RemovedPntNames + "\r\n";
                Program.MainForm.txtStatus.Text += "Point Names Added: " + _AddedPntNames + "\r\n";
                try
                {
                    // The original is deleted before the side file is moved onto its name, because
                    // this File.Move overload does not replace an existing file. If the move then
                    // fails, the merged output remains only under the .xml name.
                    File.Delete(MelmelinFileName);
                    File.Move(TempMelmelinFile, MelmelinFileName);
                }
                catch (Exception ex)
                {
                    Program.MainForm.txtStatus.Text += "Could not rename temporary MELMELIN file to original MELMELIN file name: " + ex.Message + "\r\n";
                }
            }
            catch (Exception ex)
            {
                // Failures before the writer's try, such as a missing InRoads element or an
                // unreadable file, are reported here instead of thrown, so the caller sees no
                // exception.
                Program.MainForm.txtStatus.Text += "Error reading from MELMELIN file: " + ex.Message + "\r\n";
            }

        }
        /// <summary>
        /// Linear search by exact, case-sensitive name that returns the first match, or null when
        /// none matches. With duplicate names in PointList, only the first entry is ever returned
        /// here, so during a merge a later entry with the same name is not flagged Imported by this
        /// lookup and can be appended as another node.
        /// </summary>
        private PointListEntry FindPointListEntry(string PointName)
        {
            foreach (PointListEntry ple in PointList)
            {
                if (ple.Name == PointName)
                {
                    return ple;
                }
            }
            return null;
        }
    }
}
