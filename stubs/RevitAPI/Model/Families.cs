// Stand-in for the Revit API (not Revit's code): families, their types and placed instances, and
// what a family document holds (reference planes, sketch planes, forms, the family manager) and
// hands on to the project when it is loaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
        internal long FamilyCategoryId = -1;
        /// <summary>Extent of the family's 2D lines (a title block's sheet outline).</summary>
        internal XYZ LinesMin, LinesMax;
        /// <summary>The family document as it was loaded, so each type's geometry follows its parameters.</summary>
        internal string Source;
        [NonSerialized] internal Dictionary<long, (string Key, List<GeometryObject> Geometry)> Solved;
        internal override bool NameMustBeUnique => true;

        /// <summary>The forms of the family with the symbol's parameter values, as the family's constraints place them.</summary>
        internal List<GeometryObject> GeometryFor(FamilySymbol symbol)
        {
            if (Source == null || symbol == null) return new List<GeometryObject>();
            var key = string.Join(",", symbol.Params.Select(p => p.Key + "=" + p.D));
            Solved ??= new Dictionary<long, (string, List<GeometryObject>)>();
            if (Solved.TryGetValue(symbol.IdValue, out var done) && done.Key == key) return done.Geometry;
            var fam = (Document)ModelSerializer.Deserialize(System.Text.Json.Nodes.JsonNode.Parse(Source), typeof(Document));
            fam.AfterLoad(null);
            var type = new FamilyType { TypeName = symbol.Name };
            foreach (var p in fam.Family.Params.Where(p => p.Storage == StorageType.Double))
                if (symbol.Params.FirstOrDefault(x => x.Key == p.Key) is Parameter sp) type.Doubles[p.Name] = sp.D;
            fam.Family.Types = new List<FamilyType> { type };
            fam.Family.Current = 0;
            fam.Loading = true;
            fam.SolveConstraints();
            var geometry = fam.FormGeometry();
            Solved[symbol.IdValue] = (key, geometry);
            return geometry;
        }

        public Category FamilyCategory
        {
            get => Category.GetCategory(Doc, new ElementId(FamilyCategoryId));
            set { FamilyCategoryId = value.IdValue; }
        }
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Doc.Elements.OfType<FamilySymbol>().Where(s => s.FamilyIdValue == IdValue).Select(s => s.Id));
        internal override void OnParameterChanged(string key)
        {
            if (key != "Name") return;
            foreach (var s in Doc.Elements.OfType<FamilySymbol>().Where(s => s.FamilyIdValue == IdValue)) s.FamilyName = ElementName;
        }
    }

    public partial class FamilySymbol : ElementType
    {
        internal long FamilyIdValue = -1;
        internal bool Active;
        public Family Family => Doc.GetElement(new ElementId(FamilyIdValue)) as Family;
        public bool IsActive => Active;
        public void Activate() { Doc.RequireTransaction(); Active = true; }
        internal override string NameGroup => "FamilySymbol:" + FamilyIdValue;
    }

    public partial class FamilyInstance : Element
    {
        internal long HostIdValue = -1;
        internal bool Hand, Facing;
        internal StructuralType Structural;

        public FamilySymbol Symbol
        {
            get => Doc.GetElement(GetTypeId()) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }
        public Element Host => HostIdValue < 0 ? null : Doc.GetElement(new ElementId(HostIdValue));
        public bool HandFlipped => Hand;
        public bool FacingFlipped => Facing;
        public StructuralType StructuralType => Structural;
        public bool flipHand() { Doc.RequireTransaction(); Hand = !Hand; return true; }
        public bool flipFacing() { Doc.RequireTransaction(); Facing = !Facing; return true; }
        internal override bool DependsOn(long id) => base.DependsOn(id) || HostIdValue == id;

        internal bool IsOpening => CategoryIdValue == (long)BuiltInCategory.OST_Doors || CategoryIdValue == (long)BuiltInCategory.OST_Windows;
        /// <summary>A door or window in a wall cuts it when it lies on the wall and fits in its height.</summary>
        internal bool CutsHost
        {
            get
            {
                if (!IsOpening || !(Host is Wall w) || !(LocationData is LocationPoint lp)) return false;
                var c = ((LocationCurve)w.LocationData).Curve;
                var flat = new XYZ(lp.Point.X, lp.Point.Y, c.GetEndPoint(0).Z);
                return c.Distance(flat) <= w.Width / 2 + 1e-6 && SillZ < w.TopZ && SillZ + OpeningHeight > w.BaseZ;
            }
        }
        internal double OpeningWidth => Symbol?.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble() ?? 0;
        internal double OpeningHeight => Symbol?.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)?.AsDouble() ?? 0;
        internal double LevelZ => (Doc.GetElement(LevelId) as Level)?.Elevation ?? 0;
        internal double SillZ => LevelZ + Dbl(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);

        /// <summary>Whether the opening leaves the wall open at a distance along its axis and a height.</summary>
        internal bool OpensAt(double along, double z)
        {
            var w = (Wall)Host;
            var c = ((LocationCurve)w.LocationData).Curve;
            var lp = (LocationPoint)LocationData;
            var proj = c.Project(new XYZ(lp.Point.X, lp.Point.Y, c.GetEndPoint(0).Z));
            var at = c.Length * (proj.Parameter - c.GetEndParameter(0)) / (c.GetEndParameter(1) - c.GetEndParameter(0));
            return Math.Abs(along - at) < OpeningWidth / 2 && z > SillZ && z < SillZ + OpeningHeight;
        }

        internal double BaseZ => (Doc.GetElement(IdParam(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)) as Level)?.Elevation + Dbl(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM) ?? LevelZ;
        internal double TopZ => (Doc.GetElement(IdParam(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)) as Level)?.Elevation + Dbl(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM) ?? BaseZ + 10;

        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var fam = Symbol?.Family;
            if (IsOpening && Host is Wall w && LocationData is LocationPoint op)
            {
                var c = ((LocationCurve)w.LocationData).Curve;
                var proj = c.Project(new XYZ(op.Point.X, op.Point.Y, c.GetEndPoint(0).Z));
                var d = c is Line ln ? ln.Direction : (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                var p = proj.XYZPoint; var half = OpeningWidth / 2;
                if (half <= 0 || OpeningHeight <= 0) return null;
                return new List<GeometryObject> { Shapes.Band(p - d * half, p + d * half, Math.Max(w.Width / 2, 1e-3), SillZ, SillZ + OpeningHeight) };
            }
            var forms = fam?.GeometryFor(Symbol);
            var box = forms == null || forms.Count == 0 ? null : new GeometryElement(forms).GetBoundingBox();
            if (box == null) return null;
            if (Structural == StructuralType.Beam && LocationData is LocationCurve lc)
            {
                var a = lc.Curve.GetEndPoint(0); var b = lc.Curve.GetEndPoint(1);
                return new List<GeometryObject> { Shapes.Band(a, b, (box.Max.Y - box.Min.Y) / 2, a.Z + box.Min.Z, a.Z + box.Max.Z) };
            }
            if (!(LocationData is LocationPoint lp)) return null;
            var t = Transform.CreateRotationAtPoint(XYZ.BasisZ, lp.Rotation, lp.Point).Multiply(Transform.CreateTranslation(lp.Point - XYZ.Zero));
            if (Structural == StructuralType.Column)
            {
                var outline = new[] { new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0) }
                    .Select(q => t.OfPoint(q)).ToList();
                return TopZ - BaseZ <= 1e-9 ? null : new List<GeometryObject> { Shapes.Prism(outline, BaseZ, TopZ - BaseZ) };
            }
            return new GeometryElement(forms).Transformed(t).ToList();
        }

        internal static FamilyInstance Place(Document doc, FamilySymbol symbol, Location loc, Level level, StructuralType st, Element host)
        {
            doc.RequireTransaction();
            if (symbol == null || symbol.Doc != doc) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not in this document.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var fi = new FamilyInstance
            {
                TypeIdValue = symbol.IdValue, LevelIdValue = level?.IdValue ?? -1, HostIdValue = host?.IdValue ?? -1,
                Structural = st, LocationData = loc,
            };
            var cat = symbol.Family?.FamilyCategoryId ?? symbol.CategoryIdValue;
            fi.AddParam(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            fi.AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            if (cat == (long)BuiltInCategory.OST_Doors || cat == (long)BuiltInCategory.OST_Windows)
            {
                // Windows get a fixed default sill of 900 mm and doors zero, unless the point lies
                // above the level. In Revit the default sill height comes from the family's type.
                var sill = cat == (long)BuiltInCategory.OST_Windows ? 900 / 304.8 : 0.0;
                if (loc is LocationPoint lp && level != null && lp.Point.Z - level.Elevation > 1e-6) sill = lp.Point.Z - level.Elevation;
                fi.AddParam(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, StorageType.Double, sill);
            }
            if (st == StructuralType.Column)
            {
                fi.AddParam(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, level?.Id ?? ElementId.InvalidElementId);
                fi.AddParam(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
                fi.AddParam(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, level?.Id ?? ElementId.InvalidElementId);
                fi.AddParam(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, 10.0);
            }
            return doc.AddElement(fi, (BuiltInCategory)cat);
        }
    }

    /// <summary>An element drawn as a curve: detail, model or symbolic lines.</summary>
    public partial class CurveElement : Element
    {
        internal Curve C;
        internal long StyleId = -1;
        public Curve GeometryCurve
        {
            get
            {
                var c = C.CreateTransformed(Transform.Identity);
                c.Reference = new Reference(Id, "curve", 0);
                return c;
            }
        }
        public Element LineStyle
        {
            get => Doc.GetElement(new ElementId(StyleId));
            set { Doc.RequireTransaction(); StyleId = value?.IdValue ?? -1; }
        }
    }

    public partial class DetailCurve : CurveElement { }
    public partial class DetailLine : DetailCurve { }
    public partial class DetailArc : DetailCurve { }
    public partial class SymbolicCurve : CurveElement { }

    public partial class SketchPlane : Element
    {
        internal Plane P;
        public Plane GetPlane() => P;
        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane { P = plane });
    }

    public partial class ReferencePlane : Element
    {
        internal XYZ Bubble, Free, Cut;
        public XYZ BubbleEnd => Bubble;
        public XYZ FreeEnd => Free;
        public XYZ Direction => (Free - Bubble).Normalize();
        public XYZ Normal => (Free - Bubble).CrossProduct(Cut).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, Bubble);
        public Reference GetReference() => new Reference(Id, "plane", 0);
        internal override bool DependsOn(long id) => false;
    }

    public enum FamilyElementVisibilityType { Model = 0, ViewSpecific = 1 }

    public partial class FamilyElementVisibility
    {
        internal FamilyElementVisibilityType Kind;
        public FamilyElementVisibility(FamilyElementVisibilityType type) { Kind = type; }
        public FamilyElementVisibilityType VisibilityType => Kind;
        public bool IsShownInTopBottom { get; set; } = true;
        public bool IsShownInFrontBack { get; set; } = true;
        public bool IsShownInLeftRight { get; set; } = true;
        public bool IsShownInPlanRCPCut { get; set; } = true;
    }

    public partial class CombinableElement : Element { }

    public partial class GenericForm : CombinableElement
    {
        internal bool Solid = true;
        internal FamilyElementVisibility Visibility = new FamilyElementVisibility(FamilyElementVisibilityType.Model);
        public bool IsSolid => Solid;
        public FamilyElementVisibility GetVisibility() => Visibility;
        public void SetVisibility(FamilyElementVisibility visibility) { Doc.RequireTransaction(); Visibility = visibility; }
        internal void AddMaterialParam() => AddParam(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
    }

    /// <summary>A profile on a sketch plane extruded along its normal from StartOffset to EndOffset.</summary>
    public partial class Extrusion : GenericForm
    {
        internal List<List<Curve>> Profile = new List<List<Curve>>();
        internal long SketchId;
        internal double Start, End;
        public SketchPlane Sketch => Doc.GetElement(new ElementId(SketchId)) as SketchPlane;
        public double StartOffset { get => Start; set { Doc.RequireTransaction(); Start = value; } }
        public double EndOffset { get => End; set { Doc.RequireTransaction(); End = value; } }

        /// <summary>Moves the face of that reference index along its normal until it passes through the point.</summary>
        internal void MoveFace(int index, XYZ target)
        {
            var face = get_Geometry(new Options { ComputeReferences = true })?.OfType<Solid>().SelectMany(s => s.Faces)
                .OfType<PlanarFace>().FirstOrDefault(f => f.Reference?.Index == index);
            if (face == null) return;
            var n = face.FaceNormal;
            var by = (target - face.Origin).DotProduct(n);
            if (Math.Abs(by) < 1e-9) return;
            var along = n.DotProduct(Sketch.GetPlane().Normal);
            if (Math.Abs(along) > 0.99)
            {
                if ((Start > End) == (along > 0)) Start += by * along; else End += by * along;
                return;
            }
            XYZ Moved(XYZ p) => Math.Abs((p - face.Origin).DotProduct(n)) < 1e-6 ? p + n * by : p;
            Profile = Profile.Select(l => l.Select(c => c is Line ? (Curve)Line.CreateBound(Moved(c.GetEndPoint(0)), Moved(c.GetEndPoint(1))) : c).ToList()).ToList();
        }

        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var n = Sketch.GetPlane().Normal;
            var loops = Profile.Select(l => CurveLoop.CreateViaTransform(CurveLoop.Create(l), Transform.CreateTranslation(n * Math.Min(Start, End)))).ToList();
            return Math.Abs(End - Start) < 1e-9 ? null
                : new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(loops, n, Math.Abs(End - Start)) };
        }
    }

    public partial class FreeFormElement : GenericForm
    {
        internal Solid Body;
        public static FreeFormElement Create(Document document, Solid geometry)
        {
            if (!document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Free form elements are made in families.");
            var f = new FreeFormElement { Body = geometry };
            f.AddMaterialParam();
            return document.AddElement(f, BuiltInCategory.OST_GenericModel);
        }
        internal override List<GeometryObject> BuildGeometry(Options options) => new List<GeometryObject> { Body };
    }

    // ------------------------------------------------------------------ family manager

    public partial class FamilyParameter
    {
        internal string Name;
        internal long BuiltIn = -1;
        internal StorageType Storage;
        internal bool Instance;
        internal string Spec;
        public Definition Definition => new Definition(Name);
        public bool IsInstance => Instance;
        public StorageType StorageType => Storage;
        internal string Key => BuiltIn != -1 ? ((BuiltInParameter)BuiltIn).ToString() : Name;
    }

    public partial class FamilyParameterSet : IEnumerable
    {
        private readonly List<FamilyParameter> _items;
        internal FamilyParameterSet(List<FamilyParameter> items) { _items = items; }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class FamilyType
    {
        internal string TypeName;
        internal Dictionary<string, double> Doubles = new Dictionary<string, double>();
        internal Dictionary<string, long> Ids = new Dictionary<string, long>();
        public string Name => TypeName;
        public double? AsDouble(FamilyParameter p) => Doubles.TryGetValue(p.Name, out var v) ? v : (double?)null;
    }

    /// <summary>The family document's parameters and types, and the element parameters bound to them.</summary>
    internal partial class FamilyData
    {
        internal List<FamilyParameter> Params = new List<FamilyParameter>();
        internal List<FamilyType> Types = new List<FamilyType>();
        internal int Current = -1;
        internal List<Binding> Bindings = new List<Binding>();
        internal long OwnerFamilyId = -1;
        internal long CategoryId = -1;
        internal partial class Binding { internal long ElementIdValue; internal string ElementParam; internal string FamilyParam; }
    }

    public partial class FamilyManager
    {
        private readonly Document _doc;
        internal FamilyManager(Document doc) { _doc = doc; }
        private FamilyData Data => _doc.Family;

        public FamilyParameterSet Parameters => new FamilyParameterSet(Data.Params);
        public FamilyType CurrentType => Data.Current >= 0 ? Data.Types[Data.Current] : null;
        public IEnumerable<FamilyType> Types => Data.Types;

        public FamilyType NewType(string typeName)
        {
            _doc.RequireTransaction();
            if (Data.Types.Any(t => t.TypeName == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The type \"{typeName}\" exists already.");
            var t = CurrentType == null ? new FamilyType() : ModelSerializer.Clone(CurrentType);
            t.TypeName = typeName;
            Data.Types.Add(t);
            Data.Current = Data.Types.Count - 1;
            return t;
        }

        public FamilyParameter get_Parameter(string name) => Data.Params.FirstOrDefault(p => p.Name == name);
        public FamilyParameter get_Parameter(BuiltInParameter bip) => Data.Params.FirstOrDefault(p => p.BuiltIn == (long)bip);

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            _doc.RequireTransaction();
            if (get_Parameter(parameterName) != null) throw new Autodesk.Revit.Exceptions.ArgumentException($"The parameter \"{parameterName}\" exists already.");
            // Every spec other than a material reference is stored as Double here. In Revit, text
            // parameters hold a String and yes/no parameters hold an Integer.
            var storage = specTypeId == SpecTypeId.Reference.Material ? StorageType.ElementId : StorageType.Double;
            var p = new FamilyParameter { Name = parameterName, Storage = storage, Instance = isInstance, Spec = specTypeId.TypeId };
            Data.Params.Add(p);
            return p;
        }

        public void Set(FamilyParameter p, double value)
        {
            _doc.RequireTransaction();
            if (CurrentType == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
            if (p.Storage != StorageType.Double) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not a number.");
            CurrentType.Doubles[p.Name] = value;
        }

        public void Set(FamilyParameter p, ElementId value)
        {
            _doc.RequireTransaction();
            if (CurrentType == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
            if (p.Storage != StorageType.ElementId) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not an element id.");
            CurrentType.Ids[p.Name] = value.Value;
        }

        /// <summary>
        /// In this stub a null family parameter is not treated as removing the binding, unlike
        /// Revit, where null dissociates the element parameter.
        /// </summary>
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            _doc.RequireTransaction();
            if (elementParameter.StorageType != familyParameter.Storage)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameters hold different kinds of value.");
            Data.Bindings.RemoveAll(b => b.ElementIdValue == elementParameter.Owner.IdValue && b.ElementParam == elementParameter.Key);
            Data.Bindings.Add(new FamilyData.Binding { ElementIdValue = elementParameter.Owner.IdValue, ElementParam = elementParameter.Key, FamilyParam = familyParameter.Name });
        }
    }

    public partial class Document
    {
        /// <summary>
        /// A family's constraints, as Regenerate applies them: each dimension labelled with a
        /// parameter of the current type sets the distance between its two planes (the newer plane
        /// moves, or both about the middle one of an equal dimension holding them), then each face
        /// aligned to a plane or level moves onto it.
        /// </summary>
        internal void SolveConstraints()
        {
            var type = FamilyManager.CurrentType;
            var dims = Elements.OfType<Dimension>().ToList();
            foreach (var d in dims.Where(d => d.Label != null && d.Refs.Count == 2 && type != null && type.Doubles.ContainsKey(d.Label)))
            {
                var dir = ((Line)d.DimLine).Direction;
                var at = d.Measure();
                var value = type.Doubles[d.Label] * (at[1] >= at[0] ? 1 : -1);
                var equal = dims.FirstOrDefault(e => e.Equal && e.Refs.Count == 3 && d.Refs.All(r => e.Refs.Any(x => x.ElementId == r.ElementId)));
                if (equal != null)
                {
                    var mid = equal.Refs.First(x => d.Refs.All(r => r.ElementId != x.ElementId));
                    var c = (PointOf(mid) - ((Line)d.DimLine).Origin).DotProduct(dir);
                    MovePlane(d.Refs[0], dir * (c - value / 2 - at[0]));
                    MovePlane(d.Refs[1], dir * (c + value / 2 - at[1]));
                }
                else if (d.Refs[1].ElementId.Value > d.Refs[0].ElementId.Value) MovePlane(d.Refs[1], dir * (at[0] + value - at[1]));
                else MovePlane(d.Refs[0], dir * (at[1] - value - at[0]));
            }
            foreach (var d in dims.Where(d => d.Alignment))
                if (GetElement(d.Refs[1].ElementId) is Extrusion ext && PointOf(d.Refs[0]) is XYZ target)
                    ext.MoveFace(d.Refs[1].Index, target);
        }

        private void MovePlane(Reference r, XYZ by)
        {
            if (!(GetElement(r.ElementId) is ReferencePlane p) || by.IsZeroLength()) return;
            p.Bubble += by; p.Free += by;
        }

        internal FamilyData Family;
        public FamilyManager FamilyManager => FamilyDoc ? new FamilyManager(this) : null;
        public Family OwnerFamily => FamilyDoc ? GetElement(new ElementId(Family.OwnerFamilyId)) as Family : null;

        internal List<GeometryObject> FormGeometry() => Elements.Where(e => e is GenericForm || e is DirectShape)
            .Select(e => e.BuildGeometry(new Options())).Where(g => g != null).SelectMany(g => g).ToList();

        /// <summary>Loads this family into a project: a Family element, one symbol per family type, the family document itself.</summary>
        public Family LoadFamily(Document targetDocument)
        {
            if (!FamilyDoc) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a family document can be loaded.");
            if (targetDocument.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The target document has an open transaction.");
            var name = Title;
            var curves = Elements.OfType<CurveElement>().SelectMany(c => c.C.Tessellate()).ToList();
            var lines = BoundingBoxXYZ.Around(curves);
            using var t = new Transaction(targetDocument, "Load family");
            t.Start();
            var fam = targetDocument.Elements.OfType<Family>().FirstOrDefault(f => f.ElementName == name)
                ?? targetDocument.AddElement(new Family { ElementName = name });
            fam.FamilyCategoryId = Family.CategoryId;
            fam.CategoryIdValue = Family.CategoryId;
            fam.Source = ModelSerializer.Serialize(this).ToJsonString();
            fam.Solved = null;
            fam.LinesMin = lines?.Min; fam.LinesMax = lines?.Max;
            var types = Family.Types.Count > 0 ? Family.Types : new List<FamilyType> { new FamilyType { TypeName = name } };
            foreach (var ft in types)
            {
                var sym = targetDocument.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.FamilyIdValue == fam.IdValue && s.ElementName == ft.TypeName)
                    ?? targetDocument.AddElement(new FamilySymbol { ElementName = ft.TypeName, FamilyIdValue = fam.IdValue, FamilyName = name }, (BuiltInCategory)Family.CategoryId);
                foreach (var p in Family.Params.Where(p => !p.Instance))
                {
                    if (p.Storage == StorageType.Double) sym.AddParam(p.Key, StorageType.Double, ft.Doubles.TryGetValue(p.Name, out var d) ? d : 0.0);
                    else if (p.Storage == StorageType.ElementId) sym.AddParam(p.Key, StorageType.ElementId, ElementId.InvalidElementId);
                }
            }
            t.Commit();
            return fam;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public partial class Document
    {
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (host is Wall w)
            {
                // hosted on the wall's axis, at the given height
                var c = ((LocationCurve)w.LocationData).Curve;
                var p = c.Project(new XYZ(location.X, location.Y, c.GetEndPoint(0).Z)).XYZPoint;
                location = new XYZ(p.X, p.Y, location.Z);
            }
            return FamilyInstance.Place(Doc, symbol, new LocationPoint { P = location }, level, structuralType, host);
        }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(Doc, symbol, new LocationPoint { P = location }, level, structuralType, null);
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(Doc, symbol, new LocationCurve { C = curve }, level, structuralType, null);
    }

    public partial class ItemFactoryBase
    {
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            Doc.RequireTransaction();
            DetailCurve dc = geometryCurve is Line ? new DetailLine() : geometryCurve is Arc ? new DetailArc() : new DetailCurve();
            dc.C = geometryCurve; dc.OwnerViewIdValue = view.IdValue;
            return Doc.AddElement(dc, BuiltInCategory.OST_Lines);
        }
    }

    public partial class FamilyItemFactory
    {
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            Doc.RequireTransaction();
            var e = new Extrusion { Solid = isSolid, SketchId = sketchPlane.IdValue, End = end, Profile = profile.Select(a => a.ToList()).ToList() };
            e.AddMaterialParam();
            return Doc.AddElement(e, BuiltInCategory.OST_GenericModel);
        }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            Doc.RequireTransaction();
            if ((freeEnd - bubbleEnd).CrossProduct(cutVec).IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The cut vector lies along the plane's line.");
            return Doc.AddElement(new ReferencePlane { Bubble = bubbleEnd, Free = freeEnd, Cut = cutVec, ElementName = "Reference Plane" });
        }

        /// <summary>
        /// The sketch plane argument is ignored here and the curve is kept as given, whereas Revit
        /// places the symbolic curve on that sketch plane.
        /// </summary>
        public SymbolicCurve NewSymbolicCurve(Curve curve, SketchPlane sketchPlane)
        {
            Doc.RequireTransaction();
            return Doc.AddElement(new SymbolicCurve { C = curve }, BuiltInCategory.OST_Lines);
        }
    }
}
