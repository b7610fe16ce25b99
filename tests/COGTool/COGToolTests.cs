/*
 * Drives the COGTool add-in through the host's key-in interface. COGHost loads the add-in assembly
 * once, on first use, and each test opens a fresh copy of the COGTool data folder with
 * COGTOOL_EXCEL pointing at cog.xls inside it. Keyins swaps Console.Out while the key-ins run, so
 * the host's prompts and accept or reject messages can be compared as plain text. PopulateExcel
 * runs the export key-in and reads the resulting .xls back with NPOI's HSSF reader. The logging
 * tests read COGTool.log from the test binaries folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Bentley;
using Bentley.MicroStation;
using Bentley.OpenPlant.PS;
using HostStandIn;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Tests.Support;
using Xunit;

namespace Tests.COGTool
{
    /// <summary>
    /// Loads the add-in once, as the host does, and opens a copy of a test design file with the
    /// schema folder that COGTOOL_EXCEL names.
    /// </summary>
    public static class COGHost
    {
        /// <summary>
        /// Static readonly, so the load happens once per process, the first time COGHost is used.
        /// </summary>
        public static readonly AddIn AddIn = AddInHost.Load(typeof(Bentley.OpenPlant.PS.COGTool).Assembly);

        /// <summary>
        /// Copies the top-level files of the data folder (GetFiles does not recurse) into a new
        /// GUID-named folder, so each test writes only its own copies; returns that folder.
        /// </summary>
        public static string Open(string designFile)
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "COGTool");
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(data))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            // Environment variables are process-wide, so each Open replaces the value set by any
            // earlier test.
            Environment.SetEnvironmentVariable("COGTOOL_EXCEL", Path.Combine(dir, "cog.xls"));
            DesignStore.Open(Path.Combine(dir, designFile));
            return dir;
        }

        /// <summary>
        /// Runs the key-ins in order and returns everything written to the console during them.
        /// </summary>
        public static string Keyins(params string[] keyins)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                foreach (string keyin in keyins)
                {
                    AddInHost.Keyin(keyin);
                }
            }
            finally
            {
                // Restored in finally so a throwing key-in does not leave later output captured.
                Console.SetOut(old);
            }
            // Dropping carriage returns lets expected text be written with \n only.
            return output.ToString().Replace("\r", "");
        }
    }

    [Collection("Host")]
    public class COGToolTests
    {
        /// <summary>
        /// A field initializer runs for every test instance, so each test opens its own copy of
        /// cog.xml.
        /// </summary>
        private readonly string m_dir = COGHost.Open("cog.xml");

        private ISheet PopulateExcel()
        {
            COGHost.Keyins("COGTOOL POPULATEEXCEL");
            using (FileStream stream = File.OpenRead(Path.Combine(m_dir, "cog.xls")))
            {
                return new HSSFWorkbook(stream).GetSheet("COG");
            }
        }

        private static object[] Row(ISheet sheet, int row)
        {
            // NPOI rows and cells are zero-based; the first two cells are read as strings and the
            // other four as numbers, so row 1 gives {"COG", "COG", 1200, 10, 20, 3}.
            return Enumerable.Range(0, 6).Select(c => c < 2 ? (object)sheet.GetRow(row).GetCell(c).StringCellValue : sheet.GetRow(row).GetCell(c).NumericCellValue).ToArray();
        }

        [Fact]
        public void HostCreatesAddInAndRunSetsPApp()
        {
            // pApp is private and static, so it is read through reflection with a null target.
            FieldInfo pApp = typeof(Bentley.OpenPlant.PS.COGTool).GetField("pApp", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Same(COGHost.AddIn, pApp.GetValue(null));
        }

        [Fact]
        public void PlaceCOGAcceptsOnlyElementsWithInstancesAndResetEnds()
        {
            // Element 5 is rejected and element 3 accepted; reset returns the host to its default
            // command.
            string output = COGHost.Keyins("COGTOOL PLACECOG", "identify 5", "identify 3", "reset");
            Assert.Equal("Command: Place COG\nPrompt: Give a DataPoint\nAccuSnap: on\nElement 5 not accepted\nElement 3 accepted\nCommand: Default\n", output);
        }

        [Fact]
        public unsafe void PlaceAggregateCOGAcceptsEveryElementAndCreateCOGListAppends()
        {
            string output = COGHost.Keyins("COGTOOL PLACEAGGREGATECOG", "identify 5", "reset");
            Assert.Equal("Command: Place Aggregate COG\nPrompt: Accept / Reject\nAccuSnap: on\nElement 5 accepted\nCommand: Default\n", output);

            // The list is seeded with "earlier" to show that CreateCOGList appends to it rather
            // than replacing it.
            COGAggregatePlaceTool tool = new COGAggregatePlaceTool(null) { m_pCOGList = new ArrayList { "earlier" } };
            Assert.Equal(32768, tool.CreateCOGList(Module1.mdlModelRef_getActive(), null));
            // The list mixes the seed string with instances, so each item is shown either as the
            // string or by its InstanceId.
            Assert.Equal(new[] { "earlier", "cog1", "cog2", "cog3" }, tool.m_pCOGList.Cast<object>().Select(o => o as string ?? ((Bentley.ECObjects.Instance.IECInstance)o).InstanceId));
        }

        [Fact]
        public void PopulateExcelWritesOneRowPerCOGFromRow1()
        {
            ISheet sheet = PopulateExcel();
            // Row 0 is never created; LastRowNum 3 means rows 1 to 3 hold the three COGs.
            Assert.Null(sheet.GetRow(0));
            Assert.Equal(3, sheet.LastRowNum);
            Assert.Equal(new object[] { "COG", "COG", 1200.0, 10.0, 20.0, 3.0 }, Row(sheet, 1));
        }

        [Fact]
        public void FromExcelAcceptsEveryElementAndResetEnds()
        {
            string output = COGHost.Keyins("COGTOOL FROMEXCEL", "identify 5", "reset");
            Assert.Equal("Command: Place Aggregate COG\nPrompt: Accept / Reject\nAccuSnap: on\nElement 5 accepted\nCommand: Default\n", output);
        }

        private static string LogText()
        {
            // FileShare.ReadWrite lets the log be read while another handle still has it open for
            // writing.
            using (FileStream stream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "COGTool.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void LoggerWritesThroughLog4netConfiguredBesideTheAddIn()
        {
            // A new token per run stops lines left in the log by earlier runs from satisfying the
            // check.
            string token = Guid.NewGuid().ToString("N");
            COGToolLogger.Error("Failed: ", token);
            Assert.Contains("ERROR COGTool - Failed: " + token, LogText());
        }

        [Fact]
        public void Logger_WritesAtOrAboveTheConfiguredLevel()
        {
            string token = Guid.NewGuid().ToString("N");
            COGToolLogger.Info("info", token);
            COGToolLogger.Warning("warning", token);
            COGToolLogger.Fatal("fatal" + token);
            string log = LogText();
            // Comparing three flags shows which level is missing when the test fails.
            Assert.Equal(new[] { true, true, true }, new[] { "info", "warning", "fatal" }.Select(l => log.Contains(l + token)));
        }

        [Fact]
        public void GetModelCOG_TakesTheFirstWeightInOrder()
        {
            ISheet sheet = PopulateExcel();
            // Row 2 is the second COG row; its weight is 5.
            Assert.Equal(new object[] { "COG", "COG_EQUIPMENT", 5.0, 1.0, 2.0, 3.0 }, Row(sheet, 2));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("cog.xls")]
        public unsafe void CreateCOGList_WithoutFolderInCOGTOOL_EXCEL_ShowsErrorAndReturnsError(string excel)
        {
            // Null removes the variable, and the bare file name "cog.xls" has no folder part; the
            // same error is expected for both.
            Environment.SetEnvironmentVariable("COGTOOL_EXCEL", excel);
            COGAggregatePlaceTool tool = new COGAggregatePlaceTool(null) { m_pCOGList = new ArrayList() };
            int ret = -1;
            // Answer returns the text of every message box shown while the action runs; ret is set
            // inside the action so its value can be checked afterwards.
            Assert.Equal(new[] { "Error! Undefined config variable COGTOOL_EXCEL" }, MessageBoxes.Answer(() => ret = tool.CreateCOGList(Module1.mdlModelRef_getActive(), null)));
            Assert.Equal(0, ret);
            // On this error the list is left empty.
            Assert.Empty(tool.m_pCOGList);
        }
    }
}
