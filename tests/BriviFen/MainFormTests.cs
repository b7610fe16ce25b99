/*
 * Runs MainForm's export and import end to end on real files. Each test gets a new form in
 * Program.MainForm, copies the shipped lib.xml into a uniquely named temp file, and reads the
 * results back with ClosedXML and LINQ to XML. RoundTrip chains export, a caller-supplied workbook
 * edit and import into the same library copy, so a change to a cell appears as a changed attribute
 * in the returned document. The form swallows exceptions, so failures are checked through Status,
 * the accumulated text of the status box.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BriviFen;
using ClosedXML.Excel;
using Xunit;

namespace Tests.BriviFen
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel; this matters because they all replace
    /// the one static Program.MainForm.
    /// </summary>
    [Collection("BriviFen")]
    public class MainFormTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts with an empty status
        /// box.
        /// </summary>
        public MainFormTests()
        {
            Program.MainForm = new MainForm();
        }

        /// <summary>
        /// Holds everything reported since this test's constructor ran, which is why later
        /// assertions use Contains or EndsWith.
        /// </summary>
        internal static string Status => Program.MainForm.txtStatus.Text;

        /// <summary>
        /// The "N" GUID format gives 32 hex digits without dashes, so each call names a different
        /// file.
        /// </summary>
        internal static string Temp(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);

        internal static string Library()
        {
            string file = Temp(".xml");
            // Tests change only this copy, never the shipped lib.xml, so every call starts from
            // the same content.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "BriviFen", "lib.xml"), file);
            return file;
        }

        // Exports the library, lets the caller edit the workbook, imports it into the library and returns it.
        internal static XDocument RoundTrip(Action<XLWorkbook> edit)
        {
            // The same library copy is both the export source and the import target.
            string lib = Library(), xlsx = Temp(".xlsx");
            Program.MainForm.ExportToExcel(lib, xlsx);
            // Save writes the edits back to the same xlsx path before the workbook is disposed, so
            // the import reads the edited file.
            using (XLWorkbook wb = new XLWorkbook(xlsx))
            {
                edit(wb);
                wb.Save();
            }
            Program.MainForm.ImportFromExcel(xlsx, lib);
            return XDocument.Load(lib);
        }

        /// <summary>
        /// Returns null when no element has the name and throws if two do.
        /// </summary>
        internal static XElement Named(XDocument doc, string element, string name) =>
            doc.Descendants(element).SingleOrDefault(e => (string)e.Attribute("name") == name);

        [Fact]
        public void MainWindowHasReadOnlyMultilineStatusBox()
        {
            TextBox box = Program.MainForm.txtStatus;
            // Cast is needed because the form's control collection is not generic.
            Assert.Contains(box, Program.MainForm.Controls.Cast<Control>());
            Assert.True(box.Multiline && box.ReadOnly);
        }

        [Fact]
        public void ExportWritesFiveSheetsAndCounts_NonLibraryShowsError()
        {
            string xlsx = Temp(".xlsx");
            Program.MainForm.ExportToExcel(Library(), xlsx);
            using (XLWorkbook wb = new XLWorkbook(xlsx))
            {
                Assert.Equal(new[] { "Template Library Units", "Templates", "Template Points", "Template Components", "Point Name List" },
                    wb.Worksheets.Select(w => w.Name));
                Assert.Equal("Metric", wb.Worksheet(1).Cell(2, 1).GetString());
                Assert.EndsWith(".xml\\Roads", wb.Worksheet(2).Cell(2, 2).GetString());
            }
            // These counts follow the lib.xml fixture: 2 templates, 3 points, 3 components and 2
            // point names.
            Assert.Contains("Templates obtained: 2\r\n2 Templates written to spreadsheet\r\n3 Template Points written to spreadsheet\r\n" +
                "3 Template Components written to spreadsheet\r\n2 Point Names written to spreadsheet", Status);

            string other = Temp(".xml");
            // Well-formed XML whose root is not a library, so the failure comes from the format
            // check and not from the XML parser.
            File.WriteAllText(other, "<Other><Thing/></Other>");
            Program.MainForm.ExportToExcel(other, Temp(".xlsx"));
            // EndsWith, because the first export's lines are still in the box.
            Assert.EndsWith("Invalid MELMELIN File Format\r\n", Status);
        }

        [Fact]
        public void ImportRewritesLibraryWithEditsAndReportsCounts()
        {
            XDocument doc = RoundTrip(wb =>
            {
                // Row 3 of the points sheet is EP; changing its fifth column shows up as EP's
                // style.
                wb.Worksheet(3).Cell(3, 5).Value = "Edge2";
                wb.Worksheet(5).Cell(2, 2).Value = "Mid";
                // Deleting row 3 drops the second original point name, and the next two lines
                // write SH into the now-empty row 3, so the report counts one name removed and one
                // added, while the edit to CL counts as one modified.
                wb.Worksheet(5).Row(3).Delete();
                wb.Worksheet(5).Cell(3, 1).Value = "SH";
                wb.Worksheet(5).Cell(3, 2).Value = "Shoulder";
            });
            Assert.Equal("Edge2", (string)Named(doc, "Point", "EP").Attribute("style"));
            Assert.Equal(new[] { "CL:Mid", "SH:Shoulder" },
                doc.Descendants("PointListEntry").Select(e => e.Attribute("name").Value + ":" + e.Attribute("style").Value));
            Assert.Contains("Templates Modified: 0\r\nTemplate Points Modified: 1\r\nTemplate Components Modified: 0\r\n" +
                "Point Names Modified: 1\r\nPoint Names Removed: 1\r\nPoint Names Added: 1\r\n", Status);
            // Status is passed as the message so a failure shows the whole log.
            Assert.True(!Status.Contains("Error"), Status);

            // A value that stops the merge leaves the library as it was.
            Assert.Equal(XDocument.Load(Library()).ToString(), RoundTrip(wb => wb.Worksheet(3).Cell(3, 10).Value = "").ToString());
            // The clearing of the tenth column on the points sheet is reported with this prefix.
            Assert.Contains("Error writing to MELMELIN file: ", Status);
        }
    }
}
