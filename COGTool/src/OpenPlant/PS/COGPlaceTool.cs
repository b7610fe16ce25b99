/*
 * Provides two MicroStation primitive-command handlers for centre-of-gravity work. COGPlaceTool
 * runs the "Place COG" command: it shows its prompts, accepts located elements only through
 * PlaceCOG_LocateFilter, and clears its placement state and count when disposed.
 * COGPopulateExcel's real work is GetModelCOG. It finds the CenterOfGravity schema, queries every
 * COG instance through a repository connection, and writes one spreadsheet row per instance into
 * an NPOI HSSF sheet. In both classes only the element constructor sets m_msApp, so the command
 * callbacks Start and Reset rely on that constructor having been used.
 */
using System;
using System.Collections.Generic;
using Bentley.MicroStation.InteropServices;

namespace Bentley.OpenPlant.PS
{
    public unsafe partial class COGPlaceTool : Bentley.Interop.MicroStationDGN.IPrimitiveCommandEvents, IDisposable
    {
        private ModelInstances m_equipmentECModel;         //!< We need one ECModel per dgn
        private Bentley.Interop.MicroStationDGN.Element m_ed;
        private Bentley.Interop.MicroStationDGN.Application m_msApp;

        public System.Collections.ArrayList m_pGridLineList;
        public System.Collections.ArrayList m_pEquipmentList;

        //====================================================
        // PLACECOG: Place COG Value
        //====================================================
        public COGPlaceTool(Bentley.Interop.MicroStationDGN.Element ed)
        {
            // Keeps the element handed to the command and takes the application object that Start
            // and Reset use for prompts and command state.
            m_ed = ed;
            m_msApp = Utilities.ComApp;
        }

        //====================================================
        // POPULATE_COG_VALUE: Populate COG Value
        //====================================================
        public COGPlaceTool(String pDgnFileName, String pUnParsed)
        {
            List<string> itemTypesTolook = new List<string>();
            itemTypesTolook.Add(pUnParsed);                          //example .Add("Fitting.Class A");
        }

        private void ReleaseManagedResources()
        {
            // Puts the placement state and counter back to 0 when the tool is disposed, so the
            // next use of them begins from zero.
            g_cogPlaceState = 0;
            g_cogPlaceCount = 0;
        }

        #region IDisposable Members
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed resources.
                ReleaseManagedResources();
            }
        }
        // Implement IDisposable.
        public void Dispose()
        {
            // Standard dispose pattern: managed cleanup runs through Dispose(true), then the
            // garbage collector is told not to call a finalizer for this object.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Passes the model reference and string straight through to ScanWorkDgnModel and returns
        /// its status unchanged.
        /// </summary>
        public int ScanWorkDgnDeep(Bentley.Ustn.DgnModelRef* p, String s)
        {
            return ScanWorkDgnModel(p, s);
        }

        public Bentley.ECObjects.Instance.IECInstance GetRootInstance(msElementDescr* p, string s)
        {
            return null;
        }

        #region IPrimitiveCommandEvents Members

        public virtual void Start()
        {
            // Shows the command name and prompt, then turns AccuSnap on so the data point can snap
            // to existing geometry.
            m_msApp.ShowCommand("Place COG");
            m_msApp.ShowPrompt("Give a DataPoint");
            m_msApp.CommandState.EnableAccuSnap();
        }

        public virtual void Keyin(string key)
        {
        }

        public virtual void Reset()
        {
            // A reset ends this tool by switching back to MicroStation's default command.
            m_msApp.CommandState.StartDefaultCommand();
        }

        public virtual void Dynamics(ref Bentley.Interop.MicroStationDGN.Point3d p, Bentley.Interop.MicroStationDGN.View v, Bentley.Interop.MicroStationDGN.MsdDrawingMode dm)
        {
        }

        public virtual void Cleanup()
        {
        }

        public virtual void Accept(Bentley.Interop.MicroStationDGN.Element Ed, ref Bentley.Interop.MicroStationDGN.Point3d p, Bentley.Interop.MicroStationDGN.View v)
        {
        }


        public virtual void LocateFailed()
        {
        }

        public virtual void LocateFilter(Bentley.Interop.MicroStationDGN.Element Ed, ref Bentley.Interop.MicroStationDGN.Point3d p, ref Boolean accepted)
        {
            // Starts from rejection so that the element is accepted only when
            // PlaceCOG_LocateFilter returns true, and is rejected in every other case.
            accepted = false;
            if (PlaceCOG_LocateFilter(Ed))
            {
                accepted = true;
            }
        }

        public virtual void LocateReset()
        {
        }
        #endregion
    }

    ///***********************************
    ///POPULATE COG Excel
    ///***********************************
    public unsafe partial class COGPopulateExcel : Bentley.Interop.MicroStationDGN.IPrimitiveCommandEvents, IDisposable
    {
        private ModelInstances m_equipmentECModel;         //!< We need one ECModel per dgn
        private Bentley.Interop.MicroStationDGN.Element m_ed;
        private Bentley.Interop.MicroStationDGN.Application m_msApp;

        public System.Collections.ArrayList m_pGridLineList;
        public System.Collections.ArrayList m_pCOGList;
        private Bentley.ECObjects.Schema.IECSchema m_cogSchema;
        public Dictionary<Bentley.ECObjects.Instance.IECInstance, Bentley.Geometry.DPoint3d> m_pInstancePt;

        //====================================================
        // PLACECOG: Place COG Value
        //====================================================
        public COGPopulateExcel(Bentley.Interop.MicroStationDGN.Element ed)
        {
            m_ed = ed;
            m_msApp = Utilities.ComApp;
        }

        //====================================================
        // POPULATE_COG_VALUE: Populate COG Value
        //====================================================
        public COGPopulateExcel(String pDgnFileName, String pUnParsed)
        {            
            List<string> itemTypesTolook = new List<string>();
            itemTypesTolook.Add(pUnParsed);                          //example .Add("Fitting.Class A"); 
        }

        private void ReleaseManagedResources()
        {
        }

        #region IDisposable Members
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed resources.
                ReleaseManagedResources();
            }
        }
        // Implement IDisposable.
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Writes one sheet row per COG instance. Returns 32768 for success, also when there is no
        /// CenterOfGravity schema, and 0 when a repository step throws.
        /// </summary>
        public int GetModelCOG(Bentley.Ustn.DgnModelRef* modelRef, NPOI.HSSF.UserModel.HSSFSheet sh)
        {
            // The status stays at the success code unless the repository block throws. A missing
            // schema also returns success early, before anything is written to the sheet.
            int status = COGAggregatePlaceTool.SUCCESS;
            Module1.mdlModelRef_getCache(modelRef);

            // The schema search folder is the directory part of the expanded COGTOOL_EXCEL
            // configuration variable, so that variable must name a file path inside the folder
            // that holds the CenterOfGravity schema.
            Bentley.ECObjects.XML.SearchPathSchemaFileLocater pLocater = new Bentley.ECObjects.XML.SearchPathSchemaFileLocater(System.IO.Path.GetDirectoryName(Bentley.Internal.MicroStation.Interop.MdlConfigVar.GetExpandedConfigVar("COGTOOL_EXCEL")), false, false);

            // The locater is registered only when an equal one is not already registered, so
            // repeated calls do not pile up duplicate locaters.
            if (!Bentley.ECObjects.ECObjects.IsSchemaLocaterRegistered(pLocater))
                Bentley.ECObjects.ECObjects.AddSchemaLocater(pLocater);

            m_cogSchema = Bentley.ECObjects.ECObjects.LocateSchema("CenterOfGravity", default(Bentley.ECObjects.Schema.SchemaMatchType), null, null);

            if (null == m_cogSchema)
                return COGAggregatePlaceTool.SUCCESS;

            string location = Bentley.ECPlugin.Common.ECRepositoryConnectionHelper.BuildLocation("", "");
            try
            {
                Bentley.ECSystem.Session.ECSession session = Bentley.ECSystem.Session.SessionManager.CreateSession();
                Bentley.ECSystem.Repository.RepositoryConnectionService connectionService = Bentley.ECSystem.Repository.RepositoryConnectionServiceFactory.GetService();
                Bentley.ECSystem.Repository.RepositoryConnection connection = connectionService.Open(session, Bentley.DGNECPlugin.Constants.PluginID, location, null, Module1.tp());

                Bentley.EC.Persistence.Query.ECQuery pQuery = new Bentley.EC.Persistence.Query.ECQuery();
                // Searches the COG class including its subclasses (the true argument) and selects
                // every property, so that the weight and location lookups below can find any of
                // their candidate names.
                pQuery.AddSearchClass(m_cogSchema.GetClass("COG"), true);
                pQuery.SelectClause.SelectAllProperties = true;

                Bentley.EC.Persistence.QueryResults pResults = Bentley.EC.Persistence.PersistenceServiceFactory.GetService().ExecuteQuery(connection, pQuery, 1, default(Bentley.EC.Persistence.LoadModifiers), null);

                int count = 1;

                // ElementsInAllPages walks every result page, so no COG instance is left out
                // because of paging.
                foreach (Bentley.ECObjects.Instance.IECInstance pInstance in pResults.ElementsInAllPages)
                {
                    double weight = 0, locX = 0, locY = 0, locZ = 0;

                    // Weight comes from the first property present in this fixed order:
                    // DRY_WEIGHT, WEIGHT, WEIGHTBYGROSSVOLUME, WEIGHTBYNETVOLUME, TOTAL_WEIGHT,
                    // Weight. For example, an instance carrying both WEIGHT = 12.5 and
                    // TOTAL_WEIGHT = 14 writes 12.5. An instance carrying none of them writes 0.
                    if (pInstance.FindPropertyValue("DRY_WEIGHT", false, false, false) != null)
                        weight = pInstance["DRY_WEIGHT"].DoubleValue;
                    else if (pInstance.FindPropertyValue("WEIGHT", false, false, false) != null)
                        weight = pInstance["WEIGHT"].DoubleValue;
                    else if (pInstance.FindPropertyValue("WEIGHTBYGROSSVOLUME", false, false, false) != null)
                        weight = pInstance["WEIGHTBYGROSSVOLUME"].DoubleValue;
                    else if (pInstance.FindPropertyValue("WEIGHTBYNETVOLUME", false, false, false) != null)
                        weight = pInstance["WEIGHTBYNETVOLUME"].DoubleValue;
                    else if (pInstance.FindPropertyValue("TOTAL_WEIGHT", false, false, false) != null)
                        weight = pInstance["TOTAL_WEIGHT"].DoubleValue;
                    else if (pInstance.FindPropertyValue("Weight", false, false, false) != null)
                        weight = pInstance["Weight"].DoubleValue;

                    // Each coordinate is read separately, and a missing one stays 0. An instance
                    // with only LOCATIONX = 3 therefore writes (3, 0, 0).
                    if (pInstance.FindPropertyValue("LOCATIONX", false, false, false) != null)
                        locX = pInstance["LOCATIONX"].DoubleValue;
                    if (pInstance.FindPropertyValue("LOCATIONY", false, false, false) != null)
                        locY = pInstance["LOCATIONY"].DoubleValue;
                    if (pInstance.FindPropertyValue("LOCATIONZ", false, false, false) != null)
                        locZ = pInstance["LOCATIONZ"].DoubleValue;

                    // Rows are written from index 1 upward, so row 0 of the sheet is never touched
                    // here. The third instance, for example, lands in row 3.
                    NPOI.SS.UserModel.IRow row1 = sh.CreateRow(count);
                    count++;
                    // The row layout is: column 0 holds the literal "COG", column 1 the class
                    // name, column 2 the weight, and columns 3 to 5 the X, Y and Z locations.
                    row1.CreateCell(0).SetCellValue("COG");
                    row1.CreateCell(1).SetCellValue(pInstance.ClassDefinition.Name);
                    row1.CreateCell(2).SetCellValue(weight);
                    // Each numeric cell is marked Numeric explicitly after its value is set, so
                    // the spreadsheet treats it as a number.
                    row1.GetCell(2).SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                    row1.CreateCell(3).SetCellValue(locX);
                    row1.GetCell(3).SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                    row1.CreateCell(4).SetCellValue(locY);
                    row1.GetCell(4).SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                    row1.CreateCell(5).SetCellValue(locZ);
                    row1.GetCell(5).SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                }

                // The connection is closed only after the loop finishes. When an exception is
                // thrown, control jumps straight to the catch.
                connectionService.Close(connection, null);
            }
            catch (System.Exception)
            {
                // Any exception from the session, connection, query or row writing turns into the
                // error code, and the exception itself is discarded.
                status = COGAggregatePlaceTool.ERROR;
            }
            return status;
        }

        #region IPrimitiveCommandEvents Members

        public virtual void Start()
        {
            // Shows the aggregate command name and its accept/reject prompt, and enables AccuSnap
            // as the place tool does.
            m_msApp.ShowCommand("Place Aggregate COG");
            m_msApp.ShowPrompt("ACcept / Reject");
            m_msApp.CommandState.EnableAccuSnap();
        }

        public virtual void Keyin(string key)
        {
        }

        public virtual void DataPoint(ref Bentley.Interop.MicroStationDGN.Point3d p, Bentley.Interop.MicroStationDGN.View v)
        {
        }

        public virtual void Reset()
        {
            // A reset leaves this command by starting MicroStation's default command.
            m_msApp.CommandState.StartDefaultCommand();
        }

        public virtual void Dynamics(ref Bentley.Interop.MicroStationDGN.Point3d p, Bentley.Interop.MicroStationDGN.View v, Bentley.Interop.MicroStationDGN.MsdDrawingMode dm)
        {
        }

        public virtual void Cleanup()
        {
        }

        public virtual void Accept(Bentley.Interop.MicroStationDGN.Element Ed, ref Bentley.Interop.MicroStationDGN.Point3d p, Bentley.Interop.MicroStationDGN.View v)
        {
        }


        public virtual void LocateFailed()
        {
        }

        public virtual void LocateFilter(Bentley.Interop.MicroStationDGN.Element Ed, ref Bentley.Interop.MicroStationDGN.Point3d p, ref Boolean accepted)
        {
            // Unlike COGPlaceTool, this handler accepts every element offered to it.
            accepted = true;

        }

        public virtual void LocateReset()
        {
        }
        #endregion
    }
}
