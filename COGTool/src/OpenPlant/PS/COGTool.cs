/*
 * Declares the MicroStation add-in entry point, which registers the task ID and key-in table. Run
 * records the loaded instance in pApp and reports success with 0.
 */
using System;
using Bentley.MicroStation;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation.InteropServices;

namespace Bentley.OpenPlant.PS
{
    // This assembly is an AddIn.
    [AddInAttribute(MdlTaskID = "COGTool", KeyinTree = "COGTool.keyins", Password = "YOUR_ADDIN_PASSWORD")]
    public sealed class COGTool : AddIn
    {
        
        #region "Member variables"
        /// <summary>
        /// Stays null until Run executes, then holds the single loaded add-in instance.
        /// </summary>
        internal static COGTool pApp = null;
        string m_schemaName;
        #endregion

        private COGTool(IntPtr mdlDesc) : 
                       base(mdlDesc)
        { }

        protected override sealed Int32 Run(String[] commandLine)
        {
            pApp = this;
            return 0;
        }

        protected override sealed void OnUnloading(UnloadingEventArgs eventArgs)
        {
        }
    }
}
