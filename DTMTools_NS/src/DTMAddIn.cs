using System;
using System.Windows.Forms;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation; 
using Bentley.MicroStation.InteropServices;


namespace DTMTools_NS
{
 [Bentley.MicroStation.AddIn(MdlTaskID = "DTMFeatureUpdate", KeyinTree="DTMTools_NS.commands.xml")]
    /// <summary>
    /// MicroStation AddIn for the DTM Feature Update tool.
    /// </summary>
    public class DTMAddIn : AddIn
    {

        public static string AppName;
        /// <summary>
        /// AddIn constructor
        /// </summary>
        /// <param name="mdlDesc"></param> 
        private DTMAddIn(System.IntPtr mdlDesc)
            : base(mdlDesc)
        {
            // The singleton is set here as well as in Run so that MyAddin is usable as soon as the
            // host constructs the add-in.
            s_addin = this;
            // Every message box title reads this field, so it must be set before any key-in
            // command runs.
            AppName = "DTM Feature Update";
        }

        /// <summary>
        /// Run method for the MicroStation AddIn
        /// </summary>
        /// <param name="commandLine"></param>
        /// <returns></returns>
        protected override int Run(string[] commandLine)
        {
            // Assign the singleton Addin instance
            s_addin = this;

            // optionally subscribe to these AddIn ReloadEvent and UnloadedEvent events
            this.ReloadEvent += new ReloadEventHandler(AddIn_ReloadEvent);
            this.UnloadedEvent += new UnloadedEventHandler(AddIn_UnloadedEvent);
            // Returning zero tells the host that loading succeeded.
            return 0;
        }


        /// <summary>
        /// MyAddin instance
        /// </summary>
        internal static DTMAddIn MyAddin
        {
            // Null until the host has constructed the add-in.
            get { return s_addin; }
        }


        private void AddIn_ReloadEvent(AddIn sender, AddIn.ReloadEventArgs eventArgs)
        {
        }

        private void AddIn_UnloadedEvent(AddIn sender, AddIn.UnloadedEventArgs eventArgs)
        {
        }


        //The singleton Addin object
        private static DTMAddIn s_addin = null;
         

    }//End of Class

 
}//End of namespace
