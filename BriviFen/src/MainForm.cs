/*
 * Exports a template library to a workbook and imports an edited workbook back into a library,
 * with both paths driven by buttons that collect file paths through dialogs. ExportToExcel and
 * ImportFromExcel each build a MELMELINData from the source file and then either save it as a
 * workbook or merge it into the chosen library file. Neither method rethrows: any exception ends
 * the operation and its message is appended as one line to the read-only status box. That box is
 * public, so code outside the form can read what was reported.
 */
using System;
using System.Windows.Forms;

namespace BriviFen
{
    /// <summary>
    /// Main window: exports a template library to a workbook and imports an edited workbook back
    /// into a library, reporting in the status box.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Running log of messages: each failure adds its message followed by CRLF, so text builds
        /// up across operations, and nothing in this class clears it.
        /// </summary>
        public TextBox txtStatus;
        private Button btnExport;
        private Button btnImport;

        /// <summary>
        /// Creates the three controls, then sets their layout between SuspendLayout and
        /// ResumeLayout/PerformLayout so the form is laid out once rather than after each property
        /// change.
        /// </summary>
        public MainForm()
        {
            this.btnExport = new Button();
            this.btnImport = new Button();
            this.txtStatus = new TextBox();
            this.SuspendLayout();

            this.btnExport.Location = new System.Drawing.Point(12, 12);
            this.btnExport.Size = new System.Drawing.Size(200, 23);
            this.btnExport.Text = "Export Library to Excel...";
            this.btnExport.Click += new EventHandler(this.btnExport_Click);

            this.btnImport.Location = new System.Drawing.Point(220, 12);
            this.btnImport.Size = new System.Drawing.Size(200, 23);
            this.btnImport.Text = "Import Excel into Library...";
            this.btnImport.Click += new EventHandler(this.btnImport_Click);

            // Anchoring to all four sides lets the box grow with the window while the buttons stay
            // at the top left; the margins come out even: 12 + 560 leaves 12 of the 584 client
            // width, and 45 + 300 leaves 12 of the 357 height.
            this.txtStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtStatus.Location = new System.Drawing.Point(12, 45);
            this.txtStatus.Size = new System.Drawing.Size(560, 300);
            this.txtStatus.Multiline = true;
            // ReadOnly only stops the user typing; the code still appends through Text.
            this.txtStatus.ReadOnly = true;
            this.txtStatus.ScrollBars = ScrollBars.Vertical;

            this.ClientSize = new System.Drawing.Size(584, 357);
            this.Controls.Add(this.btnExport);
            this.Controls.Add(this.btnImport);
            this.Controls.Add(this.txtStatus);
            this.Text = "BriviFen";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Reads the library and writes it to the workbook; any failure is shown in the status box.
        /// </summary>
        public void ExportToExcel(string LibraryFileName, string ExcelFileName)
        {
            // Reading and writing share one try, so a failure while reading the library means
            // SaveToExcel is never reached.
            try
            {
                MELMELINData data = new MELMELINData(LibraryFileName);
                data.SaveToExcel(ExcelFileName);
            }
            catch (Exception ex)
            {
                // CRLF keeps each message on its own line in the multiline box.
                txtStatus.Text += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Reads the workbook and merges it into the library; any failure is shown in the status box.
        /// </summary>
        public void ImportFromExcel(string ExcelFileName, string LibraryFileName)
        {
            try
            {
                // Unlike the export path, which passes only the library path, this passes the
                // workbook path with true.
                MELMELINData data = new MELMELINData(ExcelFileName, true);
                // Runs only if the workbook was read without an exception, so a read failure
                // leaves the library file untouched by this call.
                data.MergeIntoMelmelinFile(LibraryFileName);
            }
            catch (Exception ex)
            {
                txtStatus.Text += ex.Message + "\r\n";
            }
        }

        /// <summary>
        /// Asks for the source library first and then the destination workbook; cancelling either
        /// dialog returns before anything is read or reported.
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Title = "Select Template Library";
            openFile.Filter = "All Files (*.*)|*.*";
            if (openFile.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.Title = "Save Workbook";
            saveFile.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            if (saveFile.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            ExportToExcel(openFile.FileName, saveFile.FileName);
        }

        /// <summary>
        /// Asks for the edited workbook first and then the library to update, the same order as
        /// ImportFromExcel's arguments; cancelling either returns with no status message.
        /// </summary>
        private void btnImport_Click(object sender, EventArgs e)
        {
            OpenFileDialog openExcel = new OpenFileDialog();
            openExcel.Title = "Select Edited Workbook";
            openExcel.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            if (openExcel.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            // An open dialog rather than a save dialog, because the merge writes into a library
            // that already exists.
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Title = "Select Template Library to Update";
            openFile.Filter = "All Files (*.*)|*.*";
            if (openFile.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            ImportFromExcel(openExcel.FileName, openFile.FileName);
        }
    }
}
