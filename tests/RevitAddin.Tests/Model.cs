using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace RevitAddin.Tests
{
    /// <summary>
    /// Opens model files in the Revit stand-in, each test in a folder of its own.
    /// </summary>
    static class Model
    {
        public static string folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "revitaddin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes each model into the folder and opens them; the first is the active document.
        /// </summary>
        public static UIApplication open(string folder, params string[] models)
        {
            Application application = new Application();
            for (int i = 0; i < models.Length; i++)
            {
                string path = Path.Combine(folder, "model" + i + ".xml");
                File.WriteAllText(path, models[i]);
                application.OpenDocumentFile(path);
            }
            return new UIApplication(application);
        }
    }
}
