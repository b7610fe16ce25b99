/*
 * Provides static key-in handlers. PlaceCOG, PlaceAggregateCOG and FromExcel each take the first
 * selected element, or null when the selection is empty, and start the matching primitive tool
 * with it. PopulateExcel runs its export directly with a null element instead of starting a tool.
 * None of the handlers reads its unparsed argument.
 */
using Bentley.MicroStation;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation.InteropServices;

namespace Bentley.OpenPlant.PS
{
    public class COGToolCommand
    {
        public COGToolCommand()
        {        }
     
        public static void PlaceCOG(string unparsed)
        {
            ElementEnumerator elements;
            Element element = null;

            // Only when a selection exists is the enumerator built. Otherwise the element stays
            // null and the tool still starts.
            if (true == Utilities.ComApp.ActiveModelReference.AnyElementsSelected)
            {
                elements = Utilities.ComApp.ActiveModelReference.GetSelectedElements();
                elements.BuildArrayFromContents();
                // Only the first selected element is passed on, and any others are ignored.
                if (elements.MoveNext())
                {
                    element = elements.Current;
                }
            }

            Utilities.ComApp.CommandState.StartPrimitive(new COGPlaceTool(element), false);
        }

        public static void PlaceAggregateCOG(string unparsed)
        {
            ElementEnumerator elements;
            Element element = null;

            if (true == Utilities.ComApp.ActiveModelReference.AnyElementsSelected)
            {
                elements = Utilities.ComApp.ActiveModelReference.GetSelectedElements();
                elements.BuildArrayFromContents();
                if (elements.MoveNext())
                {
                    element = elements.Current;
                }
            }

            // The aggregate tool gets the same first-selected-or-null element as PlaceCOG.
            Utilities.ComApp.CommandState.StartPrimitive(new COGAggregatePlaceTool(element), false);
        }


        public static void PopulateExcel(string unparsed)
        {
            // No element is passed, and StartPopulateToExcel runs at once without waiting for user
            // input.
            COGPopulateExcel populateExcel = new COGPopulateExcel(null);
            populateExcel.StartPopulateToExcel();
        }

        public static void FromExcel(string unparsed)
        {
            ElementEnumerator elements;
            Element element = null;
            if (true == Utilities.ComApp.ActiveModelReference.AnyElementsSelected)
            {
                elements = Utilities.ComApp.ActiveModelReference.GetSelectedElements();
                elements.BuildArrayFromContents();
                if (elements.MoveNext())
                {
                    element = elements.Current;
                }
            }

            // Starts the COGFromExcel tool with the first selected element, or null.
            Utilities.ComApp.CommandState.StartPrimitive(new COGFromExcel(element), false);
        }

        //To access micorStation Application
        public static Bentley.Interop.MicroStationDGN.Application pMSApp
        {
            // Returns the same COM application object that the handlers reach through
            // Utilities.ComApp.
            get { return MicroStation.InteropServices.Utilities.ComApp; }
        }
    }
}
