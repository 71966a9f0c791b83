/*
 * A Revit command that asks for two export options in a small form, then for a DWF or DWFx target
 * file, and exports the active document there. The static export method does the work in two
 * steps. First, ExportDWF writes the drawing file. Then ExportPXML collects the properties of the
 * document's categorized elements, and WriteXML writes them to a .pxml file with the same base
 * name.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitDWFExport
{
    [Transaction(TransactionMode.Manual)]
    public class ExportButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CheckBox roomObjects = new CheckBox { Text = "Export room objects", AutoSize = true };
            CheckBox textures = new CheckBox { Text = "Export textures", AutoSize = true };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            panel.Controls.AddRange(new Control[] { roomObjects, textures, ok });
            // AcceptButton lets Enter close the form with OK. Closing it any other way ends the
            // command as cancelled before a file is chosen.
            Form options = new Form { Text = "DWF Export", Width = 360, Height = 120, AcceptButton = ok };
            options.Controls.Add(panel);
            if (options.ShowDialog() != DialogResult.OK)
            {
                return Result.Cancelled;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog { Filter = "DWFx (*.dwfx)|*.dwfx|DWF (*.dwf)|*.dwf" };
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
            {
                return Result.Cancelled;
            }
            export(commandData.Application, saveFileDialog.FileName, roomObjects.Checked, textures.Checked);
            return Result.Succeeded;
        }

        /// <summary>
        /// Exports the active view to the DWF or DWFx file, as its extension says, and writes the
        /// pXML file of the same name beside it.
        /// </summary>
        public static void export(UIApplication uiApp, string fileName, bool exportRoomObjects, bool exportTextures)
        {
            Document document = uiApp.ActiveUIDocument.Document;
            string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
            // The extension is compared in lower case, so .DWFX also gives DWFx. Any other
            // extension, not only .dwf, goes to the DWF export.
            if (fileName.ToLower().EndsWith(".dwfx"))
            {
                ExportDWF.exportDwfxFile(folder, Path.GetFileName(fileName), document, exportRoomObjects, exportTextures);
            }
            else
            {
                ExportDWF.exportDwfFile(folder, Path.GetFileName(fileName), document, exportRoomObjects, exportTextures);
            }

            ExportWorkerParameters parameters = new ExportWorkerParameters();
            parameters.revitApplication = uiApp;
            // Only the extension changes: model.dwfx gives model.pxml in the same folder.
            parameters.pxmlFileName = Path.ChangeExtension(Path.GetFullPath(fileName), ".pxml");
            // Every element with a category is collected from the active document, keyed by that
            // document. The two checkboxes do not affect this step.
            parameters.revitElements.Add(document, new FilteredElementCollector(document).Where(e => e.Category != null).ToList());

            ExportWorkerResult result = ExportPXML.collectProperties(parameters);
            WriteXML.createXmlFile(result.pxmlFileName, document, PropertyType._key_propertyType_Dict, result.propertyList, result.materialDict);
        }
    }
}
