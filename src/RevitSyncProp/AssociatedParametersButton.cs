/*
 * A Revit command that passes the active document and the first selected element to
 * RevitParamHandler.showAssociatedParameters.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitSyncProp
{
    [Transaction(TransactionMode.Manual)]
    public class AssociatedParametersButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            // Only the first selected id counts. With nothing selected, this is null.
            ElementId selected = uiDocument.Selection.GetElementIds().FirstOrDefault();
            RevitParamHandler.showAssociatedParameters(uiDocument.Document, uiDocument.Document.GetElement(selected));
            return Result.Succeeded;
        }
    }
}
