// Stand-in for the Revit API (not Revit's code): the application (documents, template paths) and
// the UI side that an add-in sees (UIApplication, UIControlledApplication, events, TaskDialog).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal readonly List<Document> OpenDocuments = new List<Document>();
        private static string StandInDir => Path.GetDirectoryName(typeof(Application).Assembly.Location);

        /// <summary>
        /// Fixed in this stub, unlike Revit, where VersionNumber gives the version of the running
        /// application.
        /// </summary>
        public string VersionNumber => "2025";
        public string VersionName => "Revit stand-in 2025";
        /// <summary>
        /// A fixed string here, unlike Revit, where Language is a LanguageType value for the
        /// session's language.
        /// </summary>
        public string Language => "English";
        /// <summary>Shortest curve the application accepts (feet), as Line.CreateBound checks.</summary>
        public double ShortCurveTolerance => 0.00256026;
        public string DefaultProjectTemplate => Path.Combine(StandInDir, "Templates", "DefaultMetric.rte");
        public string FamilyTemplatePath => Path.Combine(StandInDir, "Templates", "Family");
        public IEnumerable<Document> Documents => OpenDocuments.ToList();

        /// <summary>A new project holding what the metric template holds (the template file itself is empty).</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"{templateFileName} does not exist.");
            var doc = new Document { App = this };
            doc.Loading = true;
            try { ProjectTemplate.Fill(doc); }
            finally { doc.Loading = false; }
            OpenDocuments.Add(doc);
            return doc;
        }

        /// <summary>A new family document laid out as the named family template (.rft) lays it out.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"{templateFileName} does not exist.");
            var doc = new Document { App = this, FamilyDoc = true };
            doc.Loading = true;
            try { FamilyTemplate.Fill(doc, Path.GetFileNameWithoutExtension(templateFileName)); }
            finally { doc.Loading = false; }
            OpenDocuments.Add(doc);
            return doc;
        }

        public Document OpenDocumentFile(string fileName)
        {
            var full = Path.GetFullPath(fileName);
            var open = OpenDocuments.FirstOrDefault(d => string.Equals(d.PathName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            var doc = Document.Read(full, this);
            OpenDocuments.Add(doc);
            return doc;
        }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.UI.Events;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>Events of the running session, shared by UIControlledApplication and UIApplication.</summary>
    internal sealed class SessionEvents
    {
        internal EventHandler<IdlingEventArgs> Idling;
        internal EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        internal readonly Application Application = new Application();
        internal UIDocument Active;
    }

    public partial class UIControlledApplication
    {
        internal readonly SessionEvents Session;
        internal UIControlledApplication(SessionEvents session) { Session = session; }
        public ControlledApplication ControlledApplication => new ControlledApplication(Session.Application);
        public event EventHandler<IdlingEventArgs> Idling { add => Session.Idling += value; remove => Session.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => Session.DialogBoxShowing += value; remove => Session.DialogBoxShowing -= value; }
    }

    public partial class ControlledApplication
    {
        private readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }
        public string VersionNumber => _app.VersionNumber;
    }

    public partial class UIApplication
    {
        internal readonly SessionEvents Session;
        internal UIApplication(SessionEvents session) { Session = session; }
        public Application Application => Session.Application;
        public UIDocument ActiveUIDocument => Session.Active;
        public event EventHandler<IdlingEventArgs> Idling { add => Session.Idling += value; remove => Session.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => Session.DialogBoxShowing += value; remove => Session.DialogBoxShowing -= value; }

        /// <summary>Opens the file (or takes the already open document) and makes it the active one.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var doc = Application.OpenDocumentFile(fileName);
            return Session.Active = new UIDocument(doc);
        }
    }

    public partial class UIDocument
    {
        private readonly Document _doc;
        public UIDocument(Document doc) { _doc = doc; }
        public Document Document => _doc;
    }

    /// <summary>A modal dialog: it raises DialogBoxShowing, and an unanswered one is closed.</summary>
    public partial class TaskDialog
    {
        /// <summary>Where the host shows the dialog's text (the console, in the stand-in host).</summary>
        internal static Action<string, string, TaskDialogResult> Shown;
        internal static SessionEvents CurrentSession;

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            var args = new TaskDialogShowingEventArgs("TaskDialog_" + title.Replace(' ', '_'), mainInstruction);
            CurrentSession?.DialogBoxShowing?.Invoke(CurrentSession.Active, args);
            var result = args.Overridden ? (TaskDialogResult)args.Result : TaskDialogResult.Close;
            Shown?.Invoke(title, mainInstruction, result);
            return result;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
        /// <summary>
        /// Empty in this stub. In Revit this call makes the next Idling event come at once instead
        /// of after a pause, but here it changes nothing.
        /// </summary>
        public void SetRaiseWithoutDelay() { }
    }

    public partial class DialogBoxShowingEventArgs : EventArgs
    {
        internal bool Overridden; internal int Result;
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        public bool OverrideResult(int resultCode) { Overridden = true; Result = resultCode; return true; }
    }

    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }
    public enum RegenerationOption { Manual = 1 }
    /// <summary>
    /// Both attributes ignore their argument in this stub, whereas Revit's keep the mode and expose
    /// it as a property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode m) { } }
    [AttributeUsage(AttributeTargets.Class)] public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption o) { } }
}
