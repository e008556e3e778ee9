// Stand-in for Revit's part in starting an add-in (not Revit's code): reads each .addin manifest
// beside it, loads the named assembly, creates the start class and calls OnStartup, raises Idling
// (sender: UIApplication) until no handler is left, shows each TaskDialog by raising
// DialogBoxShowing and printing its text, then calls OnShutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitHost
{
    public static class Host
    {
        public static int Main()
        {
            var dialogs = Start(AppContext.BaseDirectory, Console.Out);
            return dialogs == null ? 1 : 0;
        }

        /// <summary>Runs one session with the add-ins in the folder; returns the dialogs shown (title, text).</summary>
        public static List<(string Title, string Text)> Start(string folder, TextWriter output)
        {
            var dialogs = new List<(string, string)>();
            var session = new SessionEvents();
            TaskDialog.CurrentSession = session;
            TaskDialog.Shown = (title, text, result) =>
            {
                dialogs.Add((title, text));
                output.WriteLine($"[{title}] {text}");
                output.WriteLine($"  -> {result}");
            };
            var controlled = new UIControlledApplication(session);
            var started = new List<IExternalApplication>();
            foreach (var manifest in Directory.GetFiles(folder, "*.addin").OrderBy(f => f))
            {
                foreach (var addIn in XDocument.Load(manifest).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
                {
                    var path = Path.Combine(folder, (string)addIn.Element("Assembly"));
                    var type = Assembly.LoadFrom(path).GetType((string)addIn.Element("FullClassName"), true);
                    var app = (IExternalApplication)Activator.CreateInstance(type);
                    var result = app.OnStartup(controlled);
                    output.WriteLine($"{addIn.Element("Name")?.Value ?? type.Name}: OnStartup {result}");
                    if (result == Result.Succeeded) started.Add(app);
                }
            }
            var ui = new UIApplication(session);
            for (int tick = 0; session.Idling != null && tick < 1000; tick++)
                session.Idling(ui, new IdlingEventArgs());
            foreach (var app in started) app.OnShutdown(controlled);
            TaskDialog.CurrentSession = null;
            TaskDialog.Shown = null;
            return dialogs;
        }
    }
}
