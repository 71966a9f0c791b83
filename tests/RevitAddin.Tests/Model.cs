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
        /// <summary>
        /// A window family whose nested frame's read-only parameter is driven by a family parameter.
        /// </summary>
        public const string Windows = @"<model>
  <family id='200' name='Window'>
    <instance id='1' symbol='202' location='0.5 0 0'><parameter name='Frame Width' spec='Number' readOnly='true'/></instance>
    <familyParameter name='Frame Width' spec='Number'><associated instance='1' parameter='Frame Width'/></familyParameter>
  </family>
  <symbol id='201' name='Window' family='200' min='0 0 0' max='3 0.5 4'/>
  <symbol id='202' name='Frame' family='200' min='0 0 0' max='0.5 0.5 4'/>
  <instance id='300' uniqueId='7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e5f-0000012c' category='Windows' name='Window' symbol='201' location='10 0 3'>
    <parameter name='Frame Width' spec='Number' value='0.2'/>
  </instance>
  <instance id='301' uniqueId='7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e60-0000012d' category='Windows' name='Frame' symbol='202' superComponent='300' location='10.5 0 3'>
    <parameter name='Frame Width' spec='Number' value='0.2' readOnly='true'/>
  </instance>
  <selection ids='301'/>
</model>";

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
