// Stand-in for the Revit API (not Revit's code): elements, element types and their parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public partial class Definition
    {
        private string _name;
        internal Definition(string name) { _name = name; }
        public string Name => _name;
    }

    /// <summary>One parameter: kept in its element's list, read and written through typed members.</summary>
    public partial class Parameter
    {
        internal string Key;                 // BuiltInParameter name or user name
        internal StorageType Storage;
        internal double D; internal int I; internal string S; internal long IdValue = -1;
        internal bool ReadOnly;
        [NonSerialized] internal Element Owner;

        public Definition Definition => new Definition(Key);
        public StorageType StorageType => Storage;
        public bool IsReadOnly => ReadOnly;
        public bool HasValue => Storage != StorageType.None;
        public Element Element => Owner;

        public double AsDouble() => Storage == StorageType.Integer ? I : D;
        public int AsInteger() => Storage == StorageType.Double ? (int)Math.Round(D) : I;
        public string AsString() => S;
        public ElementId AsElementId() => new ElementId(IdValue);
        /// <summary>
        /// Every Double parameter is shown here as a length in millimetres with two decimals,
        /// whatever it measures; Revit formats the value by the parameter's spec and the document's
        /// unit settings.
        /// </summary>
        public string AsValueString() => Storage switch
        {
            StorageType.Double => (D * 304.8).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm",
            StorageType.Integer => I.ToString(),
            StorageType.ElementId => Owner?.Document?.GetElement(AsElementId())?.Name ?? IdValue.ToString(),
            _ => S
        };

        public bool Set(double value) { if (!Writable(StorageType.Double)) return false; D = value; Changed(); return true; }
        public bool Set(int value)
        {
            if (Storage == StorageType.Double) return Set((double)value);
            if (!Writable(StorageType.Integer)) return false; I = value; Changed(); return true;
        }
        public bool Set(string value) { if (!Writable(StorageType.String)) return false; S = value; Changed(); return true; }
        public bool Set(ElementId value) { if (!Writable(StorageType.ElementId)) return false; IdValue = value?.Value ?? -1; Changed(); return true; }

        private bool Writable(StorageType wanted)
        {
            if (ReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"Parameter {Key} is read-only.");
            Owner?.Document?.RequireTransaction();
            if (Storage != wanted) throw new Autodesk.Revit.Exceptions.ArgumentException($"Parameter {Key} holds {Storage}, not {wanted}.");
            return true;
        }
        private void Changed() => Owner?.OnParameterChanged(Key);
    }

    public partial class Element
    {
        internal long IdValue = -1;
        internal string Uid;
        internal string ElementName = "";
        internal long CategoryIdValue = -1;
        internal long TypeIdValue = -1;
        internal long LevelIdValue = -1;
        internal long OwnerViewIdValue = -1;
        internal bool IsTypeElement;
        internal List<Parameter> Params = new List<Parameter>();
        internal List<EntityData> Entities = new List<EntityData>();
        internal Location LocationData;
        [NonSerialized] internal Document Doc;

        public ElementId Id => new ElementId(IdValue);
        public string UniqueId => Uid;
        public Document Document => Doc;
        public ElementId LevelId => new ElementId(LevelIdValue);
        public ElementId OwnerViewId => new ElementId(OwnerViewIdValue);
        public bool ViewSpecific => OwnerViewIdValue >= 0;
        public bool IsValidObject => Doc != null && Doc.GetElement(Id) == this;
        public virtual Location Location => LocationData;
        public Category Category => Doc?.Categories.FindById(CategoryIdValue);

        public virtual string Name
        {
            get => ElementName;
            set
            {
                Doc?.RequireTransaction();
                // Only null and names already used in the group are refused here; Revit also
                // rejects names with prohibited characters such as braces, brackets or semicolons.
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("name");
                if (NameMustBeUnique && Doc != null && Doc.Elements.Any(e => e != this && e.ElementName == value && e.NameGroup == NameGroup))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
                ElementName = value;
                OnParameterChanged("Name");
            }
        }
        /// <summary>Names of types, levels, views, materials... are unique within their group.</summary>
        internal virtual bool NameMustBeUnique => IsTypeElement;
        internal virtual string NameGroup => GetType().Name + ":" + CategoryIdValue;

        public ElementId GetTypeId() => new ElementId(TypeIdValue);
        /// <summary>
        /// The id is stored as given, with no check that it names a type suited to this element;
        /// Revit rejects a type id that is not valid for the element.
        /// </summary>
        public virtual void ChangeTypeId(ElementId typeId)
        {
            Doc?.RequireTransaction();
            TypeIdValue = typeId.Value;
            OnParameterChanged("Type");
        }

        public Parameter get_Parameter(BuiltInParameter p) => Params.FirstOrDefault(x => x.Key == p.ToString());
        public Parameter LookupParameter(string name) => Params.FirstOrDefault(x => x.Key == name);
        /// <summary>
        /// This returns a fresh list copy, where Revit's Element.Parameters is a ParameterSet.
        /// </summary>
        public IList<Parameter> Parameters => Params.ToList();
        public IList<Parameter> GetOrderedParameters() => Params.ToList();

        internal Parameter AddParam(string key, StorageType st, object value = null, bool readOnly = false)
        {
            var p = Params.FirstOrDefault(x => x.Key == key);
            if (p == null) { p = new Parameter { Key = key, Storage = st, Owner = this }; Params.Add(p); }
            p.Storage = st; p.ReadOnly = readOnly;
            switch (value)
            {
                case double d: p.D = d; break;
                case int i: p.I = i; break;
                case string s: p.S = s; break;
                case ElementId id: p.IdValue = id.Value; break;
                case long l: p.IdValue = l; break;
            }
            return p;
        }
        internal Parameter AddParam(BuiltInParameter key, StorageType st, object value = null, bool readOnly = false) => AddParam(key.ToString(), st, value, readOnly);
        internal double Dbl(BuiltInParameter p, double fallback = 0) => get_Parameter(p)?.AsDouble() ?? fallback;
        internal ElementId IdParam(BuiltInParameter p) => get_Parameter(p)?.AsElementId() ?? ElementId.InvalidElementId;
        /// <summary>Writes a parameter from the element's own typed members (read-only ones too).</summary>
        internal void Put(BuiltInParameter p, double v) { var x = get_Parameter(p); if (x != null) x.D = v; }
        internal void Put(BuiltInParameter p, ElementId v) { var x = get_Parameter(p); if (x != null) x.IdValue = v.Value; }

        /// <summary>Called after a parameter, the name, the type or the location changed.</summary>
        internal virtual void OnParameterChanged(string key) { }
        /// <summary>Called once the element is in a document (ids set, parameters bound).</summary>
        internal virtual void OnAdded() { }
        /// <summary>Ids of elements that go when this one is deleted (hosted, owned...).</summary>
        internal virtual IEnumerable<ElementId> Dependents() =>
            Doc.Elements.Where(e => e.DependsOn(IdValue)).Select(e => e.Id).ToList();
        internal virtual bool DependsOn(long id) => OwnerViewIdValue == id;

        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var g = BuildGeometry(new Options { View = view });
            return g == null || g.Count == 0 ? null : new GeometryElement(g).GetBoundingBox();
        }
        public GeometryElement get_Geometry(Options options)
        {
            var objs = BuildGeometry(options ?? new Options());
            if (objs == null || objs.Count == 0) return null;
            if (options?.ComputeReferences == true)
                foreach (var s in objs.OfType<Solid>()) s.AssignReferences(Id);
            return new GeometryElement(objs);
        }
        /// <summary>Own geometry in model coordinates; null when the element has none.</summary>
        internal virtual List<GeometryObject> BuildGeometry(Options options) => null;

        public bool CanBeHidden(View view) => !IsTypeElement && (OwnerViewIdValue < 0 || OwnerViewIdValue == view.IdValue);

        public Entity GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema schema)
        {
            var data = Entities.FirstOrDefault(e => e.SchemaGuid == schema.GUID.ToString());
            return data == null ? new Entity() : new Entity(schema, data);
        }
        public void SetEntity(Entity entity)
        {
            Doc?.RequireTransaction();
            if (!entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Entities.RemoveAll(e => e.SchemaGuid == entity.Data.SchemaGuid);
            Entities.Add(entity.Data.Copy());
            Doc?.RememberSchema(entity.Schema);
        }
        public bool DeleteEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema schema)
        {
            Doc?.RequireTransaction();
            return Entities.RemoveAll(e => e.SchemaGuid == schema.GUID.ToString()) > 0;
        }
    }

    public partial class ElementType : Element
    {
        public ElementType() { IsTypeElement = true; }
        public string FamilyName { get; internal set; } = "";

        public virtual ElementType Duplicate(string name)
        {
            var doc = Doc ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The type is not in a document.");
            doc.RequireTransaction();
            if (doc.Elements.Any(e => e.IsTypeElement && e.ElementName == name && e.NameGroup == NameGroup))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
            var copy = (ElementType)ModelSerializer.Clone(this);
            copy.ElementName = name;
            copy.Entities.Clear();
            doc.AddElement(copy);
            return copy;
        }
    }

    public abstract partial class Location { }

    public partial class Options
    {
        /// <summary>The view whose geometry is asked for (null: the model's own).</summary>
        public View View { get; set; }
    }

    public partial class LocationPoint : Location
    {
        internal XYZ P;
        internal double Angle;
        [NonSerialized] internal Element Owner;
        public XYZ Point
        {
            get => P;
            set { Owner?.Document?.RequireTransaction(); P = value; Owner?.OnParameterChanged("Location"); }
        }
        public double Rotation => Angle;
        public bool Move(XYZ v) { Point = P + v; return true; }
        public bool Rotate(Line axis, double angle)
        {
            Owner?.Document?.RequireTransaction();
            // The point turns about a vertical axis through the first end of the given line,
            // whatever direction that line has; Revit turns it about the line itself.
            var c = axis.GetEndPoint(0);
            var t = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, c);
            P = t.OfPoint(P); Angle += angle;
            Owner?.OnParameterChanged("Location");
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        internal Curve C;
        [NonSerialized] internal Element Owner;
        public Curve Curve
        {
            get => C;
            set { Owner?.Document?.RequireTransaction(); C = value; Owner?.OnParameterChanged("Location"); }
        }
        public bool Move(XYZ v) { Curve = C.CreateTransformed(Transform.CreateTranslation(v)); return true; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ArgumentException : System.ArgumentException { public ArgumentException(string m) : base(m) { } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException
    { public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { } }
}
