/*
 * Exports the document's active view to a DWF or DWFx file. The two public entry points differ
 * only in the format flag they pass to one shared routine. That routine builds a one-view set and
 * a single options object, then runs the export inside a transaction that is rolled back and
 * rethrown on failure.
 */
#pragma warning disable CA1416
using Autodesk.Revit.DB;

namespace RevitDWFExport
{
    public class ExportDWF
    {
        public static void exportDwfFile(string folder, string filename, Document document, bool exportRoomObjects, bool exportTextures)
        {
            _exportFile(folder, filename, document, exportRoomObjects, exportTextures, false);
        }

        public static void exportDwfxFile(string folder, string filename, Document document, bool exportRoomObjects, bool exportTextures)
        {
            _exportFile(folder, filename, document, exportRoomObjects, exportTextures, true);
        }

        private static void _exportFile(string folder, string filename, Document document, bool exportRoomObjects, bool exportTextures, bool dwfX)
        {
            // The export runs inside a transaction on the document, so the caller must not already
            // hold an open transaction on it; it is committed only when the export succeeds.
            using Transaction transaction = new Transaction(document, "DESITE Plugin: Export to DWF/x");
            transaction.Start();

            try
            {
                var viewSet = new ViewSet();
                // Only the active view goes into the set, so the export never covers other views
                // or sheets.
                viewSet.Insert(document.ActiveView);

                var dwfxOptions = new DWFXExportOptions();
                dwfxOptions.ExportObjectData = true;
                dwfxOptions.ExportingAreas = exportRoomObjects;
                dwfxOptions.MergedViews = true;
                dwfxOptions.ImageFormat = DWFImageFormat.JPEG;
                dwfxOptions.ImageQuality = DWFImageQuality.High;
                dwfxOptions.ExportTexture = exportTextures;

                // A DWFXExportOptions object is also a DWFExportOptions, so one set of settings
                // serves both formats. The static type passed to Export picks the overload, and
                // with it the file format.
                if (!dwfX)
                {
                    DWFExportOptions dwfOptions = dwfxOptions;
                    document.Export(folder, filename, viewSet, dwfOptions);
                }
                else
                {
                    document.Export(folder, filename, viewSet, dwfxOptions);
                }
            } catch { transaction.RollBack(); throw; }
            transaction.Commit();
        }
    }
}
