// Stand-in for the Revit API (not Revit's code): host elements (walls, floors, footprint roofs,
// ceilings), DirectShape, and the ray caster that tells whether an opening cuts its wall.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class HostObject : Element
    {
        /// <summary>Hosted family instances (doors, windows) that cut this host.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Doc.Elements.OfType<FamilyInstance>().Where(f => f.HostIdValue == IdValue && f.CutsHost).Select(f => f.Id).ToList();
    }

    public partial class Wall : HostObject
    {
        internal bool Flip;
        public WallType WallType
        {
            get => Doc.GetElement(GetTypeId()) as WallType;
            set => ChangeTypeId(value.Id);
        }
        public double Width => WallType?.Width ?? 0;
        public bool Flipped => Flip;
        /// <summary>Exterior side: left of the wall's direction, the other side once flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var c = ((LocationCurve)LocationData).Curve;
                var d = c is Line l ? l.Direction : (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                var n = new XYZ(d.Y, -d.X, 0);
                return Flip ? -n : n;
            }
        }

        internal double BaseZ
        {
            get
            {
                var lvl = Doc.GetElement(IdParam(BuiltInParameter.WALL_BASE_CONSTRAINT)) as Level;
                return (lvl?.Elevation ?? 0) + Dbl(BuiltInParameter.WALL_BASE_OFFSET);
            }
        }
        internal double TopZ
        {
            get
            {
                if (Doc.GetElement(IdParam(BuiltInParameter.WALL_HEIGHT_TYPE)) is Level top)
                    return top.Elevation + Dbl(BuiltInParameter.WALL_TOP_OFFSET);
                return BaseZ + Dbl(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            }
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            document.RequireTransaction();
            if (!(document.GetElement(levelId) is Level level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (!(document.GetElement(wallTypeId) is WallType)) throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The height must be positive.");
            var w = new Wall { Flip = flip, TypeIdValue = wallTypeId.Value, LevelIdValue = levelId.Value, LocationData = new LocationCurve { C = curve } };
            w.AddParam(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, levelId);
            w.AddParam(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, offset);
            w.AddParam(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, ElementId.InvalidElementId);
            w.AddParam(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, 0.0);
            w.AddParam(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height);
            w.AddParam(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, curve.Length, true);
            w.AddParam(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            w.AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            return document.AddElement(w, BuiltInCategory.OST_Walls);
        }

        internal override void OnParameterChanged(string key)
        {
            if (key == "Location") Put(BuiltInParameter.CURVE_ELEM_LENGTH, ((LocationCurve)LocationData).Curve.Length);
            if (key == nameof(BuiltInParameter.WALL_BASE_CONSTRAINT)) LevelIdValue = IdParam(BuiltInParameter.WALL_BASE_CONSTRAINT).Value;
            var user = get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            if (user != null)
            {
                user.ReadOnly = IdParam(BuiltInParameter.WALL_HEIGHT_TYPE).Value >= 0;
                if (user.ReadOnly) user.D = TopZ - BaseZ;
            }
        }

        /// <summary>Plan points along the axis (arcs tessellated) offset to one side.</summary>
        internal List<XYZ> Side(double offset)
        {
            var c = ((LocationCurve)LocationData).Curve;
            var pts = c.Tessellate();
            var res = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[Math.Max(0, i - 1)]; var b = pts[Math.Min(pts.Count - 1, i + 1)];
                var d = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
                res.Add(new XYZ(pts[i].X, pts[i].Y, 0) + new XYZ(-d.Y, d.X, 0) * offset);
            }
            return res;
        }

        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var half = Width / 2;
            // Walls with no type width or no height get no geometry here, so get_BoundingBox may
            // give null, and the ray caster below then skips that wall.
            if (half <= 0 || TopZ - BaseZ <= 1e-9) return null;
            var left = Side(half); var right = Side(-half);
            right.Reverse();
            // The solid is the plain prism from base to top; unlike Revit, which cuts door and
            // window openings into a wall's geometry, this stub leaves them uncut and accounts for
            // openings only in the ray caster.
            return new List<GeometryObject> { Shapes.Prism(right.Concat(left).ToList(), BaseZ, TopZ - BaseZ) };
        }
    }

    public partial class Floor : HostObject
    {
        internal List<CurveLoop> Loops = new List<CurveLoop>();
        public FloorType FloorType => Doc.GetElement(GetTypeId()) as FloorType;
        internal double TopZ => ((Doc.GetElement(LevelId) as Level)?.Elevation ?? 0) + Dbl(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (!(document.GetElement(floorTypeId) is FloorType)) throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.");
            CheckLoops(profile);
            var f = new Floor { Loops = profile.ToList(), TypeIdValue = floorTypeId.Value, LevelIdValue = levelId.Value };
            f.AddParam(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
            f.AddParam(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, Shapes.LoopsArea(profile), true);
            f.AddParam(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            return document.AddElement(f, BuiltInCategory.OST_Floors);
        }

        internal static void CheckLoops(IList<CurveLoop> profile)
        {
            // Only closed loops with at least two curves are required here; Revit also rejects
            // profiles that are not planar or whose loops intersect, which this stub accepts.
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen() || l.NumberOfCurves() < 2))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loops must be closed.");
        }

        public static ElementId GetDefaultFloorType(Document document, bool isFoundation)
        {
            var def = document.GetDefaultElementTypeId(ElementTypeGroup.FloorType);
            if (document.GetElement(def) is FloorType ft && ft.IsFoundationSlab == isFoundation) return def;
            return document.Elements.OfType<FloorType>().FirstOrDefault(t => t.IsFoundationSlab == isFoundation)?.Id ?? ElementId.InvalidElementId;
        }

        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var t = FloorType?.Thickness ?? 0;
            return t <= 0 ? null : new List<GeometryObject> { Shapes.Slab(Loops, TopZ, -t) };
        }
    }

    public partial class Ceiling : HostObject
    {
        internal List<CurveLoop> Loops = new List<CurveLoop>();
        internal double BottomZ => ((Doc.GetElement(LevelId) as Level)?.Elevation ?? 0) + Dbl(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (!(document.GetElement(ceilingTypeId) is CeilingType)) throw new Autodesk.Revit.Exceptions.ArgumentException("ceilingTypeId is not a ceiling type.");
            Floor.CheckLoops(profile);
            var c = new Ceiling { Loops = profile.ToList(), TypeIdValue = ceilingTypeId.Value, LevelIdValue = levelId.Value };
            c.AddParam(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 8.0);
            c.AddParam(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, Shapes.LoopsArea(profile), true);
            return document.AddElement(c, BuiltInCategory.OST_Ceilings);
        }

        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var t = (Doc.GetElement(GetTypeId()) as CeilingType)?.Thickness ?? 0;
            return t <= 0 ? null : new List<GeometryObject> { Shapes.Slab(Loops, BottomZ, t) };
        }
    }

    /// <summary>A sketch line of an element (a roof's footprint edge); not an element of its own here.</summary>
    public partial class ModelCurve : CurveElement
    {
        internal int EdgeIndex;
    }

    public partial class ModelCurveArray : ItemArray<ModelCurve> { }

    public partial class RoofBase : HostObject { }

    /// <summary>Roof over a footprint; each edge may define a slope (rise over run).</summary>
    public partial class FootPrintRoof : RoofBase
    {
        internal List<Curve> Edges = new List<Curve>();
        internal List<bool> Defines = new List<bool>();
        internal List<double> Slopes = new List<double>();

        public bool get_DefinesSlope(ModelCurve edge) => Defines[edge.EdgeIndex];
        public void set_DefinesSlope(ModelCurve edge, bool value) { Doc.RequireTransaction(); Defines[edge.EdgeIndex] = value; Changed(); }
        public double get_SlopeAngle(ModelCurve edge) => Slopes[edge.EdgeIndex];
        public void set_SlopeAngle(ModelCurve edge, double value) { Doc.RequireTransaction(); Slopes[edge.EdgeIndex] = value; Changed(); }
        private void Changed()
        {
            var k = Defines.IndexOf(true);
            Put(BuiltInParameter.ROOF_SLOPE, k >= 0 ? Slopes[k] : 0);
        }
        internal double BaseZ => ((Doc.GetElement(LevelId) as Level)?.Elevation ?? 0) + Dbl(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);

        /// <summary>Eave slab of the type's thickness, topped by a box up to the ridge that the slopes give.</summary>
        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var t = (Doc.GetElement(GetTypeId()) as RoofType)?.Thickness ?? 0;
            var pts = Edges.Select(c => c.GetEndPoint(0)).ToList();
            var loop = CurveLoop.Create(Edges.ToList());
            var objs = new List<GeometryObject>();
            if (t > 0) objs.Add(Shapes.Slab(new List<CurveLoop> { loop }, BaseZ, t));
            var rise = 0.0;
            for (int i = 0; i < Edges.Count; i++)
            {
                if (!Defines[i]) continue;
                var a = Edges[i].GetEndPoint(0); var b = Edges[i].GetEndPoint(1);
                var d = (b - a).Normalize();
                var n = new XYZ(-d.Y, d.X, 0);
                var depth = pts.Max(p => Math.Abs((p - a).DotProduct(n)));
                rise = Math.Max(rise, Slopes[i] * depth / 2);
            }
            // Sloped edges do not give inclined faces here: the roof above the eave slab is a flat
            // box whose height is half the largest slope times the footprint's depth across that
            // edge. For example, slope 0.5 on a 20 ft deep footprint gives a 5 ft box, where Revit
            // would build sloped planes.
            if (rise > 1e-6) objs.Add(Shapes.Slab(new List<CurveLoop> { loop }, BaseZ + t, rise));
            return objs;
        }
    }

    public partial class DirectShape : Element
    {
        internal List<GeometryObject> Shape = new List<GeometryObject>();
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            // Unlike SetShape and SetName, this stub does not check for an open transaction,
            // whereas Revit refuses to create a DirectShape outside a transaction.
            var ds = new DirectShape();
            ds.AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            ds.AddParam(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            return document.AddElement(ds, (BuiltInCategory)categoryId.Value);
        }
        public void SetShape(IList<GeometryObject> shape)
        {
            Doc.RequireTransaction();
            if (shape.Any(g => !(g is Solid || g is Mesh))) throw new Autodesk.Revit.Exceptions.ArgumentException("Only solids and meshes can be shapes.");
            Shape = shape.ToList();
        }
        public void SetName(string name) { Doc.RequireTransaction(); ElementName = name ?? ""; }
        internal override List<GeometryObject> BuildGeometry(Options options) => Shape.Count == 0 ? null : Shape.ToList();
    }

    public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }

    public partial class ReferenceWithContext
    {
        private readonly Reference _ref; private readonly double _proximity;
        internal ReferenceWithContext(Reference r, double proximity) { _ref = r; _proximity = proximity; }
        public double Proximity => _proximity;
        public Reference GetReference() => _ref;
    }

    /// <summary>
    /// Casts a ray against the walls that pass the filter: each wall is its slab (axis, width, base
    /// to top), with the opening of every insert that cuts it left open.
    /// </summary>
    public partial class ReferenceIntersector
    {
        private readonly ElementFilter _filter; private readonly FindReferenceTarget _target; private readonly View3D _view;
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            _filter = filter; _target = targetType; _view = view;
        }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            var dir = direction.Normalize();
            ReferenceWithContext best = null;
            // Only walls are tested, and the target type given to the constructor is never read;
            // Revit tests every element that passes the filter and returns face, edge or other
            // references according to the target type.
            foreach (var w in _view.Document.Elements.OfType<Wall>().Where(w => _filter.Passes(w) && _view.Shows(w)))
            {
                var t = Hit(w, origin, dir);
                if (t.HasValue && (best == null || t.Value < best.Proximity)) best = new ReferenceWithContext(new Reference(w), t.Value);
            }
            return best;
        }

        private static double? Hit(Wall w, XYZ o, XYZ d)
        {
            var curve = ((LocationCurve)w.LocationData).Curve;
            var half = w.Width / 2;
            var openings = w.Doc.Elements.OfType<FamilyInstance>().Where(f => f.HostIdValue == w.IdValue && f.CutsHost).ToList();
            bool Solid(double t)
            {
                var p = o + d * t;
                if (p.Z < w.BaseZ - 1e-9 || p.Z > w.TopZ + 1e-9) return false;
                var flat = new XYZ(p.X, p.Y, curve.GetEndPoint(0).Z);
                var proj = curve.Project(flat);
                if (proj == null || proj.Distance > half + 1e-9) return false;
                // Project clamps to the ends: a point past an end is outside the slab
                if (curve is Line ln)
                {
                    var u = (flat - ln.GetEndPoint(0)).DotProduct(ln.Direction);
                    if (u < -1e-9 || u > ln.Length + 1e-9) return false;
                }
                var along = curve.Length * (proj.Parameter - curve.GetEndParameter(0)) / (curve.GetEndParameter(1) - curve.GetEndParameter(0));
                return !openings.Any(f => f.OpensAt(along, p.Z));
            }
            // walk the ray in 1 mm steps, but only across the wall's plan box
            var bb = w.get_BoundingBox(null);
            if (bb == null) return null;
            // Hits farther than 500 ft from the origin are never found, and the proximity returned
            // is the first 1 mm step inside the wall rather than the exact surface distance, both
            // unlike Revit.
            double t0 = 0, t1 = 500;
            foreach (var (lo, hi, oo, dd) in new[] { (bb.Min.X, bb.Max.X, o.X, d.X), (bb.Min.Y, bb.Max.Y, o.Y, d.Y), (bb.Min.Z, bb.Max.Z, o.Z, d.Z) })
            {
                if (Math.Abs(dd) < 1e-12) { if (oo < lo || oo > hi) return null; continue; }
                var a = (lo - oo) / dd; var b = (hi - oo) / dd;
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            for (var t = t0; t <= t1; t += 1 / 304.8)
                if (Solid(t)) return t;
            return null;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>Footprint roof on a closed loop of curves; no edge defines a slope until set.</summary>
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            Doc.RequireTransaction();
            if (level == null || roofType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(level == null ? "level" : "roofType");
            var loop = new CurveLoop();
            foreach (Curve c in footPrint) loop.Append(c);
            Floor.CheckLoops(new List<CurveLoop> { loop });
            var roof = new FootPrintRoof { TypeIdValue = roofType.IdValue, LevelIdValue = level.IdValue };
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (Curve c in footPrint)
            {
                footPrintToModelCurvesMapping.Append(new ModelCurve { C = c, EdgeIndex = roof.Edges.Count });
                roof.Edges.Add(c); roof.Defines.Add(false); roof.Slopes.Add(0);
            }
            roof.AddParam(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
            roof.AddParam(BuiltInParameter.ROOF_SLOPE, StorageType.Double, 0.0);
            roof.AddParam(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, Shapes.LoopsArea(new List<CurveLoop> { loop }), true);
            roof = Doc.AddElement(roof, BuiltInCategory.OST_Roofs);
            foreach (var m in footPrintToModelCurvesMapping) m.Doc = roof.Doc;
            return roof;
        }
    }
}
