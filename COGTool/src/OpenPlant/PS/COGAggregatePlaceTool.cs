/*
 * Runs the "Place Aggregate COG" primitive command in MicroStation and loads center-of-gravity
 * records from an EC repository. Start shows the command name and prompt and turns on AccuSnap.
 * Reset hands control back to the default command. LocateFilter accepts every element, and the
 * other event handlers do nothing. CreateCOGList reads the COGTOOL_EXCEL config variable and uses
 * its directory as a schema search path. It then locates the "CenterOfGravity" schema, queries the
 * repository for its COG class and appends each returned instance to m_pCOGList.
 */
using System;
using System.Collections.Generic;

using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation.InteropServices;
using Bentley.ECObjects;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.EC.Persistence.Query;
using Bentley.DGNECPlugin;
using Bentley.ECPlugin.Common;

using Bentley.Ustn;
using System.IO;
using System.Windows.Forms;
using Bentley.EC.Persistence;
using Bentley.Collections;
using Bentley.ECSystem.Session;
using Bentley.ECSystem.Repository;
using View = Bentley.Interop.MicroStationDGN.View;

namespace Bentley.OpenPlant.PS
{
    public class COGAggregatePlaceTool : IPrimitiveCommandEvents, IDisposable
    {
        ModelInstances m_equipmentECModel;
        /// <summary>
        /// Element that was first in the selection when the command started, or null when nothing
        /// was selected.
        /// </summary>
        private Element m_ed;
        private Bentley.Interop.MicroStationDGN.Application m_msApp;
        /// <summary>
        /// Set by CreateCOGList from the located "CenterOfGravity" schema and used to find the COG
        /// class for the query.
        /// </summary>
        IECSchema m_cogSchema;

        public System.Collections.ArrayList m_pGridLineList;
        /// <summary>
        /// Filled by CreateCOGList with one IECInstance per queried COG record.
        /// </summary>
        public System.Collections.ArrayList m_pCOGList;

        /// <summary>
        /// Return codes of CreateCOGList: SUCCESS when the records were read, ERROR when the config
        /// variable is missing or any repository step throws. COGPopulateExcel returns the same codes.
        /// </summary>
        internal const int SUCCESS = 32768;
        internal const int ERROR = 0;

        /// <summary>
        /// Keeps the starting element, which may be null, and caches the MicroStation COM
        /// application that Start and Reset use.
        /// </summary>
        public COGAggregatePlaceTool(Element ed)
        {
            m_ed = ed;
            m_msApp = Utilities.ComApp;
        }

        public COGAggregatePlaceTool(string pDgnFileName, string pUnParsed)
        {
            List<string> unParsedItems = new List<string>();
            unParsedItems.Add(pUnParsed);
        }

        #region "IPrimitiveCommandEvents Members"
        /// <summary>
        /// Gets its result in three stages: resolve a schema directory, locate the schema, then
        /// query and collect instances. It returns ERROR after showing a message box, or SUCCESS
        /// once every instance is appended.
        /// </summary>
        public unsafe int CreateCOGList(DgnModelRef* p, string s)
        {
            Module1.mdlModelRef_getCache(p);

            string excelDir = Internal.MicroStation.Interop.MdlConfigVar.GetExpandedConfigVar("COGTOOL_EXCEL");

            // The variable holds a file path and only its folder is kept, so "a\b\cog.xlsx"
            // becomes "a\b". A root path gives null from GetDirectoryName, which the next check
            // catches.
            if (!String.IsNullOrEmpty(excelDir))
                excelDir = System.IO.Path.GetDirectoryName(excelDir);

            if (String.IsNullOrEmpty(excelDir))
            {
                MessageBox.Show("Error! Undefined config variable COGTOOL_EXCEL", "Error");
                return ERROR;
            }

            // The locater is added only if an equal one is not yet registered, so repeated calls
            // do not stack duplicate search paths.
            ECObjects.XML.SearchPathSchemaFileLocater locator = new ECObjects.XML.SearchPathSchemaFileLocater(excelDir, false, false);
            if (false == ECObjects.ECObjects.IsSchemaLocaterRegistered(locator))
                ECObjects.ECObjects.AddSchemaLocater(locator);
            m_cogSchema = ECObjects.ECObjects.LocateSchema("CenterOfGravity", SchemaMatchType.Identical, null, null);

            // The repository location is built from two empty strings.
            string projectLocation = ECRepositoryConnectionHelper.BuildLocation("", "");
            try
            {
                ECSession session = SessionManager.CreateSession();
                RepositoryConnectionService connectionService = RepositoryConnectionServiceFactory.GetService();
                RepositoryConnection connection = connectionService.Open(session, Constants.PluginID, projectLocation, null, Module1.tp());

                ECQuery query = new ECQuery();
                query.AddSearchClass(m_cogSchema.GetClass("COG"), true);
                query.SelectClause.SelectAllProperties = true;
                //Load instances based on the ECQuery
                QueryResults queryResults = Bentley.EC.Persistence.PersistenceServiceFactory.GetService().ExecuteQuery(connection, query, 1, LoadModifiers.None, null);

                // ElementsInAllPages walks every page of the result. Nothing clears the list
                // first, so each successful call adds the records again after any earlier ones.
                foreach (IECInstance instance in queryResults.ElementsInAllPages)
                {
                    this.m_pCOGList.Add(instance);
                }
                
                connectionService.Close(connection, null);

            }
            catch(Exception ex)
            {
                MessageBox.Show("Error! " + ex.Message, ex.Message);
                return ERROR;
            }

            return SUCCESS;
        }

        /// <summary>
        /// Called when the tool starts: it shows the command name and the accept/reject prompt and
        /// enables AccuSnap for point input.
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
        /// A reset ends this tool by starting MicroStation's default command.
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
        /// Every element offered during locate is accepted, with no filtering by type or
        /// properties.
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

        /// <summary>
        /// ReleaseResources runs only when p is true, which is the call from Dispose().
        /// </summary>
        protected virtual void Dispose(bool p)
        {
            if (p)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
