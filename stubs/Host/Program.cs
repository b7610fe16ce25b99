// The host program, standing in for the CAD host: opens a design file, loads one add-in, runs
// the key-ins given, keeps the message loop going while a form of the add-in is open, and writes
// the design file back.
//   mono Host.exe <design-file.xml> <addin.dll> "<key-in>" ...
using System;
using System.Windows.Forms;

namespace HostStandIn
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Host.exe <design-file.xml> <addin.dll> \"<key-in>\" ...");
                return 2;
            }
            DesignStore.Open(args[0]);
            AddInHost.Load(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                Console.WriteLine("> " + args[i]);
                AddInHost.Keyin(args[i]);
                Application.DoEvents();
            }
            while (Application.OpenForms.Count > 0)
            {
                Application.Run(Application.OpenForms[0]);
            }
            DesignStore.Save();
            return 0;
        }
    }
}
