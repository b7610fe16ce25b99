/*
 * Provides a primitive command with the same command name and prompt as the aggregate placement
 * tool. Start shows that name and prompt and enables AccuSnap. Reset returns to the default
 * command. LocateFilter accepts every element, and the other handlers and ReleaseResources have
 * empty bodies.
 */
using System;
using System.Collections.Generic;

using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation.InteropServices;
using Bentley.ECObjects;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.EC.Persistence.Query;

namespace Bentley.OpenPlant.PS
{
    public class COGFromExcel : IPrimitiveCommandEvents, IDisposable
    {
        private Element m_ed;
        private Bentley.Interop.MicroStationDGN.Application m_msApp;
        #region "Public members"
        /// <summary>
        /// Stores the element that was first in the selection, possibly null, and caches the COM
        /// application that Start and Reset call.
        /// </summary>
        public COGFromExcel(Element ed)
        {
            m_ed = ed;
            m_msApp = Utilities.ComApp;
        }

        public COGFromExcel(string pDgnFileName, string pUnParsed)
        {
            List<string> unParsedItems = new List<string>();
            unParsedItems.Add(pUnParsed);
        }

        #endregion

        #region "IPrimitiveCommandEvents Members"
        /// <summary>
        /// Shows "Place Aggregate COG" rather than a name of its own, so users see the same command
        /// text as the aggregate tool.
        /// </summary>
        public virtual void Start()
        {
            m_msApp.ShowCommand("Place Aggregate COG");
            m_msApp.ShowPrompt("Accept / Reject");
            m_msApp.CommandState.EnableAccuSnap();
        }

        public virtual void Keyin(string key)
        {
        }

        /// <summary>
        /// Resetting leaves this tool by starting the default command.
        /// </summary>
        public virtual void Reset()
        {
            m_msApp.CommandState.StartDefaultCommand();
        }

        public virtual void Dynamics(ref Point3d p, View v, MsdDrawingMode dm)
        {
        }

        public virtual void Cleanup()
        {
        }

        public virtual void Accept(Element Ed, ref Point3d p, View v)
        {
        }

        public virtual void LocateFailed()
        {
        }

        /// <summary>
        /// No element is ever rejected during locate.
        /// </summary>
        public virtual void LocateFilter(Element Ed, ref Point3d p, ref bool accepted)
        {
            accepted = true;
        }

        public virtual void LocateReset()
        {
        }
        #endregion

        #region "IDisposable Members"
        private void ReleaseResources()
        {
        }

        protected virtual void Dispose(bool p)
        {
            if (p)
            {
                ReleaseResources();
            }
        }

        /// <summary>
        /// Disposing calls Dispose(true), which runs the empty ReleaseResources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
