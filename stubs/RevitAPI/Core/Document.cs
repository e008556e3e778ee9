// Stand-in for the Revit API (not Revit's code): the in-memory document, which keeps elements,
// categories and storage schemas and writes them to and reads them from its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { WallType, FloorType, RoofType, CeilingType, TextNoteType, FilledRegionType, ViewTypeSheet, StairsType, RailingType }

    public partial class Document
    {
        internal List<Element> Elements = new List<Element>();
        internal long NextId = 100000;
        internal string Path = "";
        internal bool FamilyDoc;
        internal CategoryTable CategoryData = new CategoryTable();
        internal List<Autodesk.Revit.DB.ExtensibleStorage.SchemaData> SchemaList = new List<Autodesk.Revit.DB.ExtensibleStorage.SchemaData>();
        internal List<DefaultTypeEntry> DefaultTypes = new List<DefaultTypeEntry>();

        [NonSerialized] internal Application App;
        [NonSerialized] internal Transaction ActiveTransaction;
        [NonSerialized] internal List<SubTransaction> ActiveSubTransactions = new List<SubTransaction>();
        [NonSerialized] internal List<FailureMessage> PendingFailures = new List<FailureMessage>();
        [NonSerialized] internal bool Loading;
        [NonSerialized] private Dictionary<long, Element> _index;
        [NonSerialized] private bool _closed;

        internal Document() { }

        public Application Application => App;
        public string PathName => Path;
        public string Title => string.IsNullOrEmpty(Path) ? "Project1" : System.IO.Path.GetFileNameWithoutExtension(Path);
        public bool IsFamilyDocument => FamilyDoc;
        public bool IsModifiable => ActiveTransaction != null || Loading;
        /// <summary>
        /// Always false in this stub, unlike Revit, where a document opened read-only reports true.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsModified { get; internal set; }
        internal CategoryTable Categories => CategoryData;
        public Settings Settings => new Settings(this);

        public Element GetElement(ElementId id) => id == null ? null : Index.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.Uid == uniqueId);
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);

        private Dictionary<long, Element> Index => _index ??= Elements.ToDictionary(e => e.IdValue);

        internal void RequireTransaction()
        {
            if (_closed) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is closed.");
            if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        }

        /// <summary>Adds a new element: gives it an id, a unique id and binds its parameters.</summary>
        internal T AddElement<T>(T e, BuiltInCategory? category = null) where T : Element
        {
            RequireTransaction();
            e.IdValue = NextId++;
            e.Uid = Guid.NewGuid().ToString() + "-" + e.IdValue.ToString("x8");
            if (category.HasValue) e.CategoryIdValue = (long)category.Value;
            Elements.Add(e);
            _index = null;
            Bind(e);
            IsModified = true;
            e.OnAdded();
            return e;
        }

        internal void Bind(Element e)
        {
            e.Doc = this;
            foreach (var p in e.Params) p.Owner = e;
            if (e.LocationData is LocationPoint lp) lp.Owner = e;
            if (e.LocationData is LocationCurve lc) lc.Owner = e;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            RequireTransaction();
            var gone = new List<ElementId>();
            void Remove(ElementId x)
            {
                var e = GetElement(x);
                if (e == null || gone.Contains(x)) return;
                gone.Add(x);
                foreach (var d in e.Dependents()) Remove(d);
            }
            if (GetElement(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} is not in the document.");
            Remove(id);
            var set = new HashSet<long>(gone.Select(g => g.Value));
            Elements.RemoveAll(e => set.Contains(e.IdValue));
            _index = null;
            IsModified = true;
            foreach (var e in Elements.ToList()) e.OnElementsDeleted(set);
            return gone;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var all = new List<ElementId>();
            foreach (var id in ids.ToList()) if (GetElement(id) != null) all.AddRange(Delete(id));
            return all;
        }

        /// <summary>
        /// In a project document this only checks for an open transaction, whereas Revit would
        /// regenerate the model here.
        /// </summary>
        public void Regenerate() { RequireTransaction(); if (FamilyDoc) SolveConstraints(); }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            var entry = DefaultTypes.FirstOrDefault(d => d.Group == group);
            return entry != null && GetElement(new ElementId(entry.TypeId)) != null ? new ElementId(entry.TypeId) : ElementId.InvalidElementId;
        }
        internal void SetDefaultType(ElementTypeGroup group, ElementId id)
        {
            DefaultTypes.RemoveAll(d => d.Group == group);
            DefaultTypes.Add(new DefaultTypeEntry { Group = group, TypeId = id.Value });
        }

        internal void RememberSchema(Autodesk.Revit.DB.ExtensibleStorage.Schema schema)
        {
            if (!SchemaList.Any(s => s.Guid == schema.Data.Guid)) SchemaList.Add(schema.Data);
        }

        // ----------------------------------------------------------------- file

        public void Save()
        {
            if (string.IsNullOrEmpty(Path)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
            Write(Path);
        }

        public void SaveAs(string path) => SaveAs(path, new SaveAsOptions());

        public void SaveAs(string path, SaveAsOptions options)
        {
            if (ActiveTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open.");
            if (File.Exists(path) && !(options?.OverwriteExistingFile ?? false))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The file {path} exists already.");
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (FamilyDoc ? ext != ".rfa" : ext != ".rvt")
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A {(FamilyDoc ? "family" : "project")} cannot be saved as {ext}.");
            Write(path);
            Path = System.IO.Path.GetFullPath(path);
        }

        private void Write(string path)
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is JSON text from ModelSerializer, not the binary format Revit writes, so
            // Revit itself cannot open it.
            File.WriteAllText(path, ModelSerializer.Serialize(this).ToJsonString());
            IsModified = false;
        }

        /// <summary>Reads a document written by SaveAs/Save.</summary>
        internal static Document Read(string path, Application app)
        {
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"{path} does not exist.");
            Document doc;
            try { doc = (Document)ModelSerializer.Deserialize(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)), typeof(Document)); }
            catch (Exception e) when (e is System.Text.Json.JsonException || e is InvalidCastException || e is NullReferenceException)
            { throw new Autodesk.Revit.Exceptions.FileArgumentNotFoundException($"{path} is not a Revit file the stand-in wrote: {e.Message}"); }
            doc.Path = System.IO.Path.GetFullPath(path);
            doc.AfterLoad(app);
            foreach (var s in doc.SchemaList) Autodesk.Revit.DB.ExtensibleStorage.Schema.Register(s);
            return doc;
        }

        internal void AfterLoad(Application app)
        {
            App = app;
            ActiveSubTransactions = new List<SubTransaction>();
            PendingFailures = new List<FailureMessage>();
            _index = null;
            foreach (var e in Elements) Bind(e);
        }

        public bool Close() => Close(false);
        public bool Close(bool saveModified)
        {
            if (saveModified && IsModified && !string.IsNullOrEmpty(Path)) Save();
            _closed = true;
            App?.OpenDocuments.Remove(this);
            return true;
        }

        // ------------------------------------------------------------ snapshots

        internal System.Text.Json.Nodes.JsonNode Snapshot() => ModelSerializer.Serialize(this);

        /// <summary>Puts the document back as it was, keeping the element objects that survive.</summary>
        internal void Restore(System.Text.Json.Nodes.JsonNode snapshot)
        {
            var keep = Elements.ToDictionary(e => e.IdValue);
            ModelSerializer.Populate(this, snapshot, keep);
            _index = null;
            foreach (var e in Elements) Bind(e);
        }
    }

    internal partial class DefaultTypeEntry { internal ElementTypeGroup Group; internal long TypeId; }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public bool Compact { get; set; }
    }

    public partial class Element
    {
        /// <summary>Lets an element drop ids of elements that were deleted.</summary>
        internal virtual void OnElementsDeleted(HashSet<long> ids) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class FileNotFoundException : ArgumentException { public FileNotFoundException(string m) : base(m) { } }
    public class FileArgumentNotFoundException : ArgumentException { public FileArgumentNotFoundException(string m) : base(m) { } }
}
