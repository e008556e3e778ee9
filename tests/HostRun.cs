/*
 * Test helpers that copy a sample package into a fresh temp folder, run the host once with the
 * add-in's environment variables set, reopen the saved model and read or rewrite the package JSON.
 * Tests call Sample, then Start, then Open or All. Calling Edit between two Start calls changes
 * the package for a reimport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Qualeza.RevitAddin.Tests
{
    /// <summary>Starts the add-in the way Revit does (manifest, OnStartup, idle events) on a copy of a package.</summary>
    internal static class HostRun
    {
        internal static string Sample(string name = "nha-mau.vnrevit")
        {
            // A new GUID-named folder per call keeps each test's package, .rvt and logs apart from
            // every other test's.
            var dir = Path.Combine(Path.GetTempPath(), "qualeza-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            var samples = Path.Combine(AppContext.BaseDirectory, "Samples");
            File.Copy(Path.Combine(samples, name), path);
            // Textures for nha-mau.vnrevit sit in a sibling folder nha-mau-textures. The folder is
            // copied only when the sample has one.
            var textures = Path.Combine(samples, Path.GetFileNameWithoutExtension(name) + "-textures");
            if (Directory.Exists(textures))
            {
                // Replace acts on the whole path, turning every ".vnrevit" in it into "-textures".
                Directory.CreateDirectory(path.Replace(".vnrevit", "-textures"));
                foreach (var f in Directory.GetFiles(textures)) File.Copy(f, Path.Combine(path.Replace(".vnrevit", "-textures"), Path.GetFileName(f)));
            }
            return path;
        }

        internal static List<(string Title, string Text)> Start(string variable, string value, string outVariable = null, string outValue = null)
        {
            Environment.SetEnvironmentVariable(variable, value);
            if (outVariable != null) Environment.SetEnvironmentVariable(outVariable, outValue);
            // Host output is discarded. The finally block clears both variables even if the host
            // throws, so a later test does not see them.
            try { return RevitHost.Host.Start(AppContext.BaseDirectory, TextWriter.Null); }
            finally
            {
                Environment.SetEnvironmentVariable(variable, null);
                if (outVariable != null) Environment.SetEnvironmentVariable(outVariable, null);
            }
        }

        internal static Document Open(string rvt) => new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(rvt);

        /// <summary>The package uid RevitBuilder stored on the element, or null.</summary>
        internal static string Uid(Element e)
        {
            // If the entity is not valid, meaning the element carries no data of that schema, the
            // method returns null.
            var entity = e.GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(new Guid("8D43A950-5E81-4926-9C1B-8E973026B110")));
            return entity.IsValid() ? entity.Get<string>("QualezaUid") : null;
        }

        internal static List<T> All<T>(Document doc) where T : Element =>
            new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

        internal static void Edit(string package, Action<System.Text.Json.Nodes.JsonObject> change)
        {
            // The package is parsed whole, changed by the callback and written back unindented
            // over the same file.
            var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(package)).AsObject();
            change(root);
            File.WriteAllText(package, root.ToJsonString());
        }
    }
}
