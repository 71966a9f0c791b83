/*
 * A Revit command that calls Utility.showHomepage and reports success. It reads none of its
 * arguments and does not touch the document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DesiteRevitPlugin
{
    [Transaction(TransactionMode.Manual)]
    public class HomepageButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Utility.showHomepage();
            return Result.Succeeded;
        }
    }
}
