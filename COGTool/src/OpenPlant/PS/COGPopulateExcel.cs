using System;
using System.IO;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;

namespace Bentley.OpenPlant.PS
{
    public unsafe partial class COGPopulateExcel
    {
        /// <summary>
        /// Writes the active model's COG records to a new workbook, saved as the .xls that
        /// COGTOOL_EXCEL names. Returns what GetModelCOG returns, or 0 when the variable is not set.
        /// </summary>
        public int StartPopulateToExcel()
        {
            string excelFile = Bentley.Internal.MicroStation.Interop.MdlConfigVar.GetExpandedConfigVar("COGTOOL_EXCEL");
            if (String.IsNullOrEmpty(excelFile))
            {
                MessageBox.Show("Error! Undefined config variable COGTOOL_EXCEL", "Error");
                return COGAggregatePlaceTool.ERROR;
            }

            HSSFWorkbook wb = new HSSFWorkbook();
            HSSFSheet sh = (HSSFSheet)wb.CreateSheet("COG");
            int status = GetModelCOG(Module1.mdlModelRef_getActive(), sh);

            using (FileStream fs = new FileStream(excelFile, FileMode.Create, FileAccess.Write))
            {
                wb.Write(fs);
            }
            return status;
        }
    }
}
