using System;
using System.Windows.Forms;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace BriviFen
{
    class OpenXML_Excel
    {
        private static void SetHeaderStyle(IXLRange HeaderRange)
        {
            HeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            HeaderRange.Style.Font.Bold = true;
            HeaderRange.Style.Fill.BackgroundColor = XLColor.LightBlue;
            HeaderRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            HeaderRange.Style.Protection.SetLocked(true);
            HeaderRange.FirstCell().WorksheetRow().AdjustToContents();
        }
        public static bool SaveMelmelinDataToExcel(string FileName, MELMELINData TemplateData)
        {
            // Create the workbook
            try
            {
                XLWorkbook workbook = new XLWorkbook();
                // Note - please do not change the name or sequence of the worksheets!

                // Worksheet 1: Template Library Units
                IXLWorksheet wsUnits = workbook.Worksheets.Add("Template Library Units");
                wsUnits.Cell(1, 1).Value = "Units";
                SetHeaderStyle(wsUnits.Range(1, 1, 1, 1));
                wsUnits.SheetView.FreezeRows(1);
                wsUnits.Cell(1, 27).Value = "Imperial";
                wsUnits.Cell(2, 27).Value = "Metric";
                IXLRange ValidationList = wsUnits.Range(1, 27, 2, 27);
                IXLRange UnitsDropdown = wsUnits.Range(2, 1, 2, 1);
                UnitsDropdown.SetDataValidation().List(ValidationList, true);
                wsUnits.Cell(2, 1).Value = TemplateData.Units;
                wsUnits.Cell(2, 1).Style.Protection.SetLocked(false);
                wsUnits.Columns(1, 1).AdjustToContents();
                wsUnits.Columns(27, 27).Hide();
                wsUnits.Protect("MELMELIN");  // only the Units cell is unlocked - protect the sheet using a password so the user can't manually change the setting in Excel

                // Worksheet 2: Templates
                IXLWorksheet wsTemplates = workbook.Worksheets.Add("Templates");
                wsTemplates.Cell(1, 1).Value = "Template ID\r\n(Do Not Edit)";
                wsTemplates.Cell(1, 2).Value = "Template Path\r\n(Do Not Edit)";
                wsTemplates.Cell(1, 3).Value = "Template Name\r\n(Do Not Edit)";
                wsTemplates.Cell(1, 4).Value = "Description";
                wsTemplates.Cell(1, 5).Value = "Properties Link";
                SetHeaderStyle(wsTemplates.Range(1, 1, 1, 5));
                wsTemplates.SheetView.FreezeRows(1);

                // Worksheet 3: Template Points
                IXLWorksheet wsPoints = workbook.Worksheets.Add("Template Points");
                wsPoints.Cell(1, 1).Value = "Template ID\r\n(Do Not Edit)";
                wsPoints.Cell(1, 2).Value = "Template Path\r\n(Do Not Edit)";
                wsPoints.Cell(1, 3).Value = "Template Name\r\n(Do Not Edit)";
                wsPoints.Cell(1, 4).Value = "Point Name\r\n(Do Not Edit)";
                wsPoints.Cell(1, 5).Value = "Feature Name";
                wsPoints.Cell(1, 6).Value = "Override Name";
                wsPoints.Cell(1, 7).Value = "Super\r\nFlag";
                wsPoints.Cell(1, 8).Value = "Alt Surface Name";
                wsPoints.Cell(1, 9).Value = "Horz Feature\r\nConstraint Name";
                wsPoints.Cell(1, 10).Value = "Horz Feature\r\nConstraint Range";
                wsPoints.Cell(1, 11).Value = "Constraint 1 Type\r\n(Do Not Edit)";
                wsPoints.Cell(1, 12).Value = "Constraint 1\r\nValue";
                wsPoints.Cell(1, 13).Value = "Constraint 1\r\nLabel";
                wsPoints.Cell(1, 14).Value = "Constraint 2 Type\r\n(Do Not Edit)";
                wsPoints.Cell(1, 15).Value = "Constraint 2\r\nValue";
                wsPoints.Cell(1, 16).Value = "Constraint 2\r\nLabel";
                SetHeaderStyle(wsPoints.Range(1, 1, 1, 16));
                wsPoints.SheetView.FreezeRows(1);

                // Worksheet 4: Template Components
                IXLWorksheet wsComponents = workbook.Worksheets.Add("Template Components");
                wsComponents.Cell(1, 1).Value = "Template ID\r\n(Do Not Edit)";
                wsComponents.Cell(1, 2).Value = "Template Path\r\n(Do Not Edit)";
                wsComponents.Cell(1, 3).Value = "Template Name\r\n(Do Not Edit)";
                wsComponents.Cell(1, 4).Value = "Component Name\r\n(Do Not Edit)";
                wsComponents.Cell(1, 5).Value = "Feature Name";
                wsComponents.Cell(1, 6).Value = "Override Name";
                wsComponents.Cell(1, 7).Value = "Description";
                wsComponents.Cell(1, 8).Value = "Parent\r\nComponent";
                wsComponents.Cell(1, 9).Value = "Exclude from\r\nTop/Bot Mesh";
                wsComponents.Cell(1, 10).Value = "Component Type\r\n(Do Not Edit)";
                wsComponents.Cell(1, 11).Value = "Close Shape";
                SetHeaderStyle(wsComponents.Range(1, 1, 1, 11));
                wsComponents.SheetView.FreezeRows(1);

                // Worksheet 5: Point Name List
                IXLWorksheet wsNames = workbook.Worksheets.Add("Point Name List");
                wsNames.Cell(1, 1).Value = "Name";
                wsNames.Cell(1, 2).Value = "Style";
                SetHeaderStyle(wsNames.Range(1, 1, 1, 2));
                wsNames.SheetView.FreezeRows(1);

                int TemplateCount = 1;
                int PointCount = 0;
                int ComponentCount = 0;
                List<int> EndConditionsList = new List<int>();
                for (int i = 0; i < TemplateData.Templates.Count; i++)
                {
                    Template T = TemplateData.Templates[i];
                    TemplateCount++;
                    wsTemplates.Cell(TemplateCount, 1).Value = T.OID;
                    wsTemplates.Cell(TemplateCount, 2).Value = T.Path;
                    wsTemplates.Cell(TemplateCount, 3).Value = T.Name;
                    wsTemplates.Cell(TemplateCount, 4).Value = T.Description;
                    wsTemplates.Cell(TemplateCount, 5).Value = T.PropertiesLink;
                    PointCount++;
                    for (int j = 0; j < T.Points.Count; j++)
                    {
                        TemplatePoint TP = T.Points[j];
                        PointCount++;
                        wsPoints.Cell(PointCount, 1).Value = T.OID;
                        wsPoints.Cell(PointCount, 2).Value = T.Path;
                        wsPoints.Cell(PointCount, 3).Value = T.Name;
                        wsPoints.Cell(PointCount, 4).Value = TP.Name;
                        wsPoints.Cell(PointCount, 5).Value = TP.FeatureName;
                        wsPoints.Cell(PointCount, 6).Value = TP.OverrideName;
                        wsPoints.Cell(PointCount, 7).Value = TP.SuperFlag;
                        wsPoints.Cell(PointCount, 8).Value = TP.AlternateSurfaceName;
                        wsPoints.Cell(PointCount, 9).Value = TP.HorzConstraintName;
                        wsPoints.Cell(PointCount, 10).Value = TP.HorzConstraintRange;
                        wsPoints.Cell(PointCount, 11).Value = TP.Constraints[0].Type;
                        wsPoints.Cell(PointCount, 12).Value = TP.Constraints[0].Value;
                        wsPoints.Cell(PointCount, 13).Value = TP.Constraints[0].ParaLabel;
                        wsPoints.Cell(PointCount, 14).Value = TP.Constraints[1].Type;
                        wsPoints.Cell(PointCount, 15).Value = TP.Constraints[1].Value;
                        wsPoints.Cell(PointCount, 16).Value = TP.Constraints[1].ParaLabel;
                    }
                    ComponentCount++;
                    for (int j = 0; j < T.Components.Count; j++)
                    {
                        TemplateComponent TC = T.Components[j];
                        ComponentCount++;
                        wsComponents.Cell(ComponentCount, 1).Value = T.OID;
                        wsComponents.Cell(ComponentCount, 2).Value = T.Path;
                        wsComponents.Cell(ComponentCount, 3).Value = T.Name;
                        wsComponents.Cell(ComponentCount, 4).Value = TC.Name;
                        wsComponents.Cell(ComponentCount, 5).Value = TC.FeatureName;
                        wsComponents.Cell(ComponentCount, 6).Value = TC.OverrideName;
                        wsComponents.Cell(ComponentCount, 7).Value = TC.Description;
                        wsComponents.Cell(ComponentCount, 8).Value = TC.ParentComponentName;
                        wsComponents.Cell(ComponentCount, 9).Value = TC.ExcludeFromMesh;
                        wsComponents.Cell(ComponentCount, 10).Value = TC.Type;
                        wsComponents.Cell(ComponentCount, 11).Value = TC.CloseShape;
                        if ((TC.Type == "EndCondition") || (TC.Type == "Stripping"))
                        {
                            EndConditionsList.Add(ComponentCount);  // make a list of all rows with End Conditions so that we can lock the cell
                        }
                    }
                }

                int PointNameCount = 1;
                for (int k = 0; k < TemplateData.PointList.Count; k++)
                {
                    PointListEntry PLE = TemplateData.PointList[k];
                    PointNameCount++;
                    wsNames.Cell(PointNameCount, 1).Value = PLE.Name;
                    wsNames.Cell(PointNameCount, 2).Value = PLE.Style;
                }
                if (TemplateData.Templates.Count > 0)
                {
                    // Lock the Template ID, Template Path and Template Name for each template (row)
                    IXLRange rngLock = wsTemplates.Range(2, 1, TemplateData.Templates.Count + 1, 3);
                    rngLock.Style.Protection.SetLocked(true);
                    // Unlock the Description and Properties Link columns
                    rngLock = wsTemplates.Range(2, 4, TemplateData.Templates.Count + 1, 5);
                    rngLock.Style.Protection.SetLocked(false);
                }

                // Check if we have at least one row of data
                if (PointCount > 1)
                {
                    // Lock the Template ID, Template Path, Template Name, Point name and Constraint 1 type and Constraint 2 type cells for each template point (row)
                    IXLRange rngLock = wsPoints.Range(2, 1, PointCount, 4);
                    rngLock.Style.Protection.SetLocked(true);
                    rngLock = wsPoints.Range(2, 5, PointCount, 16);
                    rngLock.Style.Protection.SetLocked(false);
                    rngLock = wsPoints.Range(2, 11, PointCount, 11);
                    rngLock.Style.Protection.SetLocked(true);
                    rngLock = wsPoints.Range(2, 14, PointCount, 14);
                    rngLock.Style.Protection.SetLocked(true);
                }

                // Check if we have at least one row of data
                if (ComponentCount > 1)
                {
                    wsComponents.Cell(ComponentCount + 10, 1).Value = "TRUE";
                    wsComponents.Cell(ComponentCount + 11, 1).Value = "FALSE";
                    IXLRange ValidationList2 = wsComponents.Range(ComponentCount + 10, 1, ComponentCount + 11, 1);
                    // Set the TRUE/FALSE dropdown for the "Exclude from Top/Bot Mesh" and Close Shape" columns
                    IXLRange ConstraintToggleDropdown = wsComponents.Range(2, 9, ComponentCount, 9);
                    ConstraintToggleDropdown.SetDataValidation().List(ValidationList2, true);
                    ConstraintToggleDropdown = wsComponents.Range(2, 11, ComponentCount, 11);
                    ConstraintToggleDropdown.SetDataValidation().List(ValidationList2, true);
                    // Lock the Template ID, Template Path, Template Name and Component Name for each template component (row)
                    IXLRange rngLock = wsComponents.Range(2, 1, ComponentCount, 11);
                    rngLock.Style.Protection.SetLocked(false);
                    rngLock = wsComponents.Range(2, 1, ComponentCount, 4);
                    rngLock.Style.Protection.SetLocked(true);
                    // Lock the Component Type for each template component (row)
                    rngLock = wsComponents.Range(2, 10, ComponentCount, 10);
                    rngLock.Style.Protection.SetLocked(true);
                    // For End Condition components set the "Close Shape" cell to locked
                    for (int i = 0; i < EndConditionsList.Count; i++)
                    {
                        int r = EndConditionsList[i];
                        wsComponents.Row(r).Cell(11).Style.Protection.SetLocked(true);
                        wsComponents.Row(r).Cell(11).SetDataValidation().Clear();
                    }
                }

                // Leave the point name (col A and style col B) columns unlocked in case user wants to add new names
                IXLRange rngLock3 = wsNames.Range(2, 1, 1000, 2);
                rngLock3.Style.Protection.SetLocked(false);

                // Set the auto fit column width for all worksheets

                wsTemplates.Columns(1, 5).AdjustToContents();
                wsPoints.Columns(1, 17).AdjustToContents();
                wsComponents.Columns(1, 11).AdjustToContents();
                wsNames.Columns(1, 2).AdjustToContents();
                wsUnits.Column(1).Width += 2;

                for (int i = 1; i <= 5; i++)
                {
                    wsTemplates.Column(i).Width += 2;
                }
                for (int i = 1; i <= 16; i++)
                {
                    wsPoints.Column(i).Width += 2;
                }
                for (int i = 1; i <= 11; i++)
                {
                    wsComponents.Column(i).Width += 2;
                }
                for (int i = 1; i <= 2; i++)
                {
                    wsNames.Column(i).Width += 2;
                }

                // Hide the first column with the OID

                wsTemplates.Columns(1, 1).Hide();
                wsPoints.Columns(1, 1).Hide();
                wsComponents.Columns(1, 1).Hide();
                workbook.SaveAs(FileName);
                Program.MainForm.txtStatus.Text += TemplateData.Templates.Count.ToString() + " Templates written to spreadsheet\r\n";
                Program.MainForm.txtStatus.Text += (PointCount - TemplateData.Templates.Count).ToString() + " Template Points written to spreadsheet\r\n";
                Program.MainForm.txtStatus.Text += (ComponentCount - TemplateData.Templates.Count).ToString() + " Template Components written to spreadsheet\r\n";
                Program.MainForm.txtStatus.Text += (PointNameCount - 1).ToString() + " Point Names written to spreadsheet\r\n";
            }
            catch (Exception ex)
            {
                Program.MainForm.txtStatus.Text += "Error creating spreadsheet: " + ex.Message + "\r\n";
                return false;
            }
            return true;
        }

    }
}
