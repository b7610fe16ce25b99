using System;
using System.Windows.Forms;

namespace BriviFen
{
    /// <summary>
    /// Starts the program; every class writes its status to MainForm.txtStatus.
    /// </summary>
    public static class Program
    {
        public static MainForm MainForm;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm = new MainForm();
            Application.Run(MainForm);
        }
    }
}
