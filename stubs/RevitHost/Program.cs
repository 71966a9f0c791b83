// Plays Revit's part, which can't run here: reads an add-in manifest, opens model files in the
// Revit API stand-in, runs the chosen command as Revit would and prints the active document.
//
//   mono RevitHost.exe <manifest> <model file> [<more model files>] [<command text>]
//
// The first model file is the active document. Without a command it lists the manifest's commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RevitHost.exe <manifest> <model file> [<more model files>] [<command text>]");
                return 2;
            }
            string manifest = Path.GetFullPath(args[0]);
            var commands = XDocument.Load(manifest).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Command").ToList();
            string[] models = args.Skip(1).Where(File.Exists).ToArray();
            string commandText = args.Skip(1).LastOrDefault(a => !File.Exists(a));
            if (commandText == null || models.Length == 0)
            {
                Console.WriteLine("Commands:");
                foreach (var c in commands) Console.WriteLine("  " + (string)c.Element("Text") + " (" + (string)c.Element("FullClassName") + ")");
                return 0;
            }
            var command = commands.FirstOrDefault(c => (string)c.Element("Text") == commandText || (string)c.Element("FullClassName") == commandText);
            if (command == null)
            {
                Console.Error.WriteLine("No command '" + commandText + "' in " + manifest);
                return 2;
            }

            var application = new Application();
            foreach (string model in models) application.OpenDocumentFile(model);
            var uiApp = new UIApplication(application);

            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest), (string)command.Element("Assembly")));
            var externalCommand = (IExternalCommand)Activator.CreateInstance(assembly.GetType((string)command.Element("FullClassName"), true));
            string message = "";
            Result result = externalCommand.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            // The message is only printed here; Revit shows it to the user in an error dialog when
            // the command returns Failed.
            Console.WriteLine("Result: " + result + (message.Length > 0 ? " - " + message : ""));
            print(uiApp.ActiveUIDocument.Document);
            return result == Result.Failed ? 1 : 0;
        }

        static void print(Document document)
        {
            Console.WriteLine("Document '" + document.Title + "' (" + document.PathName + ")");
            foreach (Element e in new FilteredElementCollector(document))
            {
                Console.WriteLine(e.Id + " " + e.GetType().Name + " [" + e.Category?.Name + "] '" + e.Name + "'");
                if (e is Material m)
                    Console.WriteLine("    color " + m.Color.Red + " " + m.Color.Green + " " + m.Color.Blue + ", shininess " + m.Shininess + ", transparency " + m.Transparency);
                if (e is DirectShape ds)
                    foreach (var shape in ds.shape)
                        Console.WriteLine("    shape: " + shape.kind + ", " + shape.faceCount + " faces, material " + string.Join(" ", shape.materialIds));
                foreach (Parameter p in e.GetOrderedParameters())
                    Console.WriteLine("    " + p.Definition.Name + " = " + p.valueText());
            }
        }
    }
}
