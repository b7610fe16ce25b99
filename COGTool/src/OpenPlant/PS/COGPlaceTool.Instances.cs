using System;

namespace Bentley.OpenPlant.PS
{
    public unsafe partial class COGPlaceTool
    {
        // Placement state and number of COGs placed; Dispose sets both back to zero.
        internal static int g_cogPlaceState = 0;
        internal static int g_cogPlaceCount = 0;

        /// <summary>
        /// True for an element that carries an EC instance.
        /// </summary>
        private bool PlaceCOG_LocateFilter(Bentley.Interop.MicroStationDGN.Element Ed)
        {
            if (null == Ed)
                return false;
            msElementDescr* edP = Module1.mdlElmdscr_getByElementId(Module1.mdlModelRef_getActive(), Ed.ID);
            return null != COGToolScanner.ElementInstance(edP, null);
        }

        /// <summary>
        /// Counts the model's elements, complex ones deep, that carry an instance of className (of
        /// any class when null).
        /// </summary>
        public int ScanWorkDgnModel(Bentley.Ustn.DgnModelRef* p, String className)
        {
            int count = 0;
            foreach (IntPtr edP in COGToolScanner.ElementDescrs(p))
            {
                if (null != COGToolScanner.ElementInstance((msElementDescr*)edP, className))
                    count++;
            }
            return count;
        }
    }
}
