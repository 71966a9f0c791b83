/*
 * A Revit command that asks for an element's UniqueId and passes it, with the active document, to
 * Utility.infoOnGuid.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DesiteRevitPlugin
{
    [Transaction(TransactionMode.Manual)]
    public class InfoOnGuidButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string guid = Microsoft.VisualBasic.Interaction.InputBox("UniqueId of the element:", "Info On GUID", "");
            // InputBox returns an empty string both on Cancel and on an empty entry, so either one
            // ends the command as cancelled.
            if (guid == "")
            {
                return Result.Cancelled;
            }
            Utility.infoOnGuid(commandData.Application.ActiveUIDocument.Document, guid);
            return Result.Succeeded;
        }
    }
}
