// Stands in for Revit's API (Autodesk.Revit.ApplicationServices, .UI, .Attributes, .Exceptions):
// the application with its open documents, the UI objects a command gets, and TaskDialog, which
// writes to standard output here instead of showing a window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly List<Document> documents = new List<Document>();

        internal Application() { }

        /// <summary>
        /// VersionName and VersionBuild are fixed strings here, whereas Revit reports the running
        /// release and build.
        /// </summary>
        public string VersionName => "Revit stand-in";

        public string VersionBuild => "1.0";

        public string SharedParametersFilename { get; set; } = "";

        public Creation.Application Create { get; } = new Creation.Application();

        public IEnumerable<Document> Documents => documents;

        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;

        /// <summary>
        /// Reads a model file (see ModelFile) into a document and keeps it open.
        /// </summary>
        public Document OpenDocumentFile(string modelPath)
        {
            Document document = ModelFile.read(Path.GetFullPath(modelPath));
            documents.Add(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }

        /// <summary>
        /// The first document opened is the active one.
        /// </summary>
        public UIDocument ActiveUIDocument => Application.documents.Count > 0 ? new UIDocument(Application.documents[0]) : null;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }

        public Selection.Selection Selection => new Selection.Selection(Document);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Close = 32
    }

    public enum TaskDialogResult
    {
        None = 0,
        Close = 8,
        CommandLink1 = 1001
    }

    /// <summary>
    /// Writes title, instruction, content and command links to standard output and answers Close.
    /// </summary>
    public class TaskDialog
    {
        readonly List<string> _links = new List<string>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public bool TitleAutoPrefix { get; set; } = true;

        public TaskDialogCommonButtons CommonButtons { get; set; }

        /// <summary>
        /// The id is dropped here, so Show never answers CommandLink1. In Revit, a clicked link
        /// returns its id.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingText)
        {
            _links.Add(mainContent + ": " + supportingText);
        }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + (TitleAutoPrefix ? "Revit stand-in - " : "") + Title);
            foreach (string text in new[] { MainInstruction, MainContent }.Concat(_links).Where(t => !string.IsNullOrEmpty(t)))
            {
                Console.WriteLine(text);
            }
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        readonly Document _document;

        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() => _document.selection.ToList();
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : List<Element> { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}
