/*
 * A Revit command that opens the CPIXML import dialog modally and reports success however the
 * dialog was closed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitGeometryImport
{
    [Transaction(TransactionMode.Manual)]
    public class ImportButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new ImportDialog(commandData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }
}
