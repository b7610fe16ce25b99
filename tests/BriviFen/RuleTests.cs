/*
 * Checks the rules behind export and import one level below the form. Hand-written XML nodes are
 * fed to the parsing constructors to see which elements and attributes they accept and which they
 * reject with InvalidDataException. A workbook built from scratch drives the workbook reader, and
 * RoundTrip, imported from MainFormTests by using static, drives attribute merges. A fresh form
 * per test, in the shared BriviFen collection, means Status holds only this test's messages.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BriviFen;
using ClosedXML.Excel;
using Xunit;
using static Tests.BriviFen.MainFormTests;

namespace Tests.BriviFen
{
    [Collection("BriviFen")]
    public class RuleTests
    {
        public RuleTests()
        {
            Program.MainForm = new MainForm();
        }

        /// <summary>
        /// Parses the text and returns its root element; single-quoted attributes are valid XML, so
        /// test data needs no escaping.
        /// </summary>
        static XmlNode Node(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// Each row pairs a kind with a node that either has the wrong element name for that kind
        /// or lacks a value the kind needs; the last row shows that an empty name counts as
        /// missing.
        /// </summary>
        [Theory]
        [InlineData("Template", "<Point name='T'/>")]
        [InlineData("Template", "<Template oid='{T}'/>")]
        [InlineData("Point", "<Component name='P'/>")]
        [InlineData("Point", "<Point style='S'/>")]
        [InlineData("Constraint", "<Point type='Slope' value='1'/>")]
        [InlineData("Constraint", "<Constraint type='Slope' parametricLabel='L'/>")]
        [InlineData("Component", "<Point name='C'/>")]
        [InlineData("Component", "<Component material='M'/>")]
        [InlineData("Entry", "<Point name='N'/>")]
        [InlineData("Entry", "<PointListEntry name='' style='S'/>")]
        public void Parsing_RejectsWrongElementOrMissingRequiredAttribute(string kind, string xml)
        {
            XmlNode node = Node(xml);
            // The object cast gives the chained conditional one result type. Assert.Throws matches
            // the exact exception type, so a subclass of InvalidDataException would fail the test.
            Assert.Throws<InvalidDataException>(() =>
                kind == "Template" ? new Template(node, "") :
                kind == "Point" ? new TemplatePoint(node) :
                kind == "Constraint" ? new PointConstraint(node) :
                kind == "Component" ? (object)new TemplateComponent(node) : new PointListEntry(node));
        }

        [Fact]
        public void Parsing_TemplateKeepsValidPartsAndFirstTwoValidConstraints()
        {
            // Point P carries four constraints: the first has no value and is reported, the next
            // two are kept, and the fourth is dropped without a message. The nameless Point and
            // Component are reported, and the unknown Other element is ignored silently.
            Template t = new Template(Node("<Template name='T' oid='{T}'><Points>" +
                "<Point name='P' style='S' featureName='F'><Constraint type='H'/><Constraint type='H' value='1'/>" +
                "<Constraint type='V' value='2' parametricLabel='L'/><Constraint type='V' value='3'/></Point><Point style='X'/>" +
                "</Points><Components><Component name='C' nameOverride=''/><Component/></Components><Other/></Template>"), "lib");
            TemplatePoint p = t.Points.Single();
            // The expected text shows the mapping: style S becomes FeatureName, featureName F
            // becomes OverrideName, SuperFlag is empty, and the constraints concatenate as "1" +
            // "" + "2" + "L" = "12L".
            Assert.Equal("S F  12L", p.FeatureName + " " + p.OverrideName + " " + p.SuperFlag + " " +
                string.Concat(p.Constraints.Select(c => c.Value + c.ParaLabel)));
            // "C" means OverrideName stays empty for nameOverride='' and Description is empty when
            // absent.
            Assert.Equal("C", t.Components.Single().Name + t.Components[0].OverrideName + t.Components[0].Description);
            // Exact match: the messages come in document order, and the constraint message names
            // the point it sits under.
            Assert.Equal("Invalid Template Point Constraint Node under Template Point P\r\nInvalid Template Point Node\r\nInvalid Template Component Node\r\n", Status);
        }

        [Fact]
        public void TemplateCollection_FindsByExactOidAndRefusesRepeatedOid()
        {
            TemplateCollection list = new TemplateCollection();
            Template first = new Template("{A}");
            Assert.True(list.Add(first));
            // A second template with the same oid is refused with false rather than an exception.
            Assert.False(list.Add(new Template("{A}")));
            Assert.Same(first, list["{A}"]);
            // Lookup by oid is case-sensitive: "{a}" does not find "{A}".
            Assert.Null(list["{a}"]);
            // Index 1 of a one-item list gives null instead of throwing.
            Assert.Null(list[1]);
        }

        [Fact]
        public void Reader_SkipsHeaderStopsAtOidWithoutBraceAndReportsBadRows()
        {
            // The second workbook is the first with its units sheet deleted, leaving four sheets.
            string xlsx = Temp(".xlsx"), small = Temp(".xlsx");
            using (XLWorkbook wb = new XLWorkbook())
            {
                // These sheet names differ from the ones export writes, so the reader is expected
                // to go by sheet position.
                wb.AddWorksheet("Units").Cell(2, 1).Value = "Metric";
                IXLWorksheet ws = wb.AddWorksheet("Templates");
                ws.Cell(1, 1).Value = "ID";
                ws.Cell(2, 1).Value = "{A}";
                ws.Cell(2, 4).Value = "dA";
                // The templates sheet stops at this row, whose first cell has no brace, so the
                // description dB on row 4 is never read.
                ws.Cell(3, 1).Value = "example";
                ws.Cell(4, 1).Value = "{B}";
                ws.Cell(4, 4).Value = "dB";
                ws = wb.AddWorksheet("Points");
                // A first row starting with a brace is still skipped as a header, so no template
                // {H} appears.
                ws.Cell(1, 1).Value = "{H}";
                ws.Cell(2, 1).Value = "{B}";
                ws.Cell(2, 4).Value = "X";
                wb.AddWorksheet("Components");
                ws = wb.AddWorksheet("Names");
                ws.Cell(2, 2).Value = "S";
                ws.Cell(3, 1).Value = "Q";
                ws.Cell(4, 3).Value = "z";
                wb.SaveAs(xlsx);
                wb.Worksheet(1).Delete();
                wb.SaveAs(small);
            }
            MELMELINData data = new MELMELINData(xlsx, true);
            Assert.Equal("Metric", data.Units);
            Assert.Equal("dA", data.Templates["{A}"].Description);
            // {B} still exists, with an empty description, because the point row on the points
            // sheet refers to it.
            Assert.Equal("", data.Templates["{B}"].Description);
            Assert.Equal(2, data.Templates["{B}"].Points.Single().Constraints.Count);
            Assert.Null(data.Templates["{H}"]);
            Assert.Equal("Q", data.PointList.Single().Name);
            // Only the names row with a style but no name is reported; row 4, which has only a
            // third-column value, adds nothing and reports nothing.
            Assert.Equal("Error adding Point Name from row 2: Invalid Point Name row, no Point Name\r\n", Status);

            // A workbook that can't be read leaves the library as it was.
            string lib = Library();
            Program.MainForm.ImportFromExcel(small, lib);
            Assert.EndsWith("Error reading Template Data from Excel file: Invalid Template Data Excel file (too few worksheets)\r\n", Status);
            // Compared with a fresh copy to show the failed import wrote nothing.
            Assert.Equal(File.ReadAllText(Library()), File.ReadAllText(lib));
        }

        [Fact]
        public void Merge_UpdatesRemovesAndAddsAttributes()
        {
            XDocument doc = RoundTrip(wb =>
            {
                // Row 2 of the templates sheet is the first template; its fourth column holds the
                // description.
                wb.Worksheet(2).Cell(2, 4).Value = "one lane";
                // An emptied cell removes superelevationFlag from CL instead of writing an empty
                // value.
                wb.Worksheet(3).Cell(2, 7).Value = "";
                wb.Worksheet(3).Cell(2, 9).Value = "Ditch";
                wb.Worksheet(3).Cell(3, 16).Value = "G";
                wb.Worksheet(4).Cell(2, 8).Value = "Base";
                // A boolean cell is expected as the lowercase text "true" in the attribute.
                wb.Worksheet(4).Cell(2, 9).Value = true;
            });
            XElement cl = Named(doc, "Point", "CL"), pave = Named(doc, "Component", "Pave");
            Assert.Null(cl.Attribute("superelevationFlag"));
            Assert.Equal("Ditch Horizontal", cl.Attribute("styleConstraintName").Value + " " + cl.Attribute("styleConstraintMode").Value);
            Assert.Equal("G", (string)Named(doc, "Point", "EP").Elements("Constraint").Last().Attribute("parametricLabel"));
            Assert.Equal("Base true", pave.Attribute("parentComponent").Value + " " + pave.Attribute("excludeFromTopBottomMesh").Value);
            Assert.Equal("one lane", (string)doc.Descendants("Template").First().Attribute("description"));
            // Two point rows (CL and EP) changed, so points count 2; templates and components
            // count one each.
            Assert.Contains("Templates Modified: 1\r\nTemplate Points Modified: 2\r\nTemplate Components Modified: 1\r\n", Status);
        }
    }
}
