// Stand-in for the Revit API (not Revit's code): rooms and room tags, stairs with their runs and
// edit scope, and railings.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class LinkElementId
    {
        internal ElementId Host;
        public LinkElementId(ElementId hostElementId) { Host = hostElementId; }
        public ElementId HostElementId => Host;
    }

    public partial class SpatialElement : Element
    {
        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString();
            set { Doc.RequireTransaction(); get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value); }
        }
        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? ElementName;
            set { Doc.RequireTransaction(); get_Parameter(BuiltInParameter.ROOM_NAME).Set(value); ElementName = value; }
        }
        internal override bool NameMustBeUnique => false;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal UV At;
        public Level Level => Doc.GetElement(LevelId) as Level;

        /// <summary>Area of the smallest loop of walls on the room's level around its point (0 when none closes).</summary>
        public double Area => RoomBounds.Area(Doc, LevelIdValue, At);
    }

    /// <summary>Finds the faces of the plan graph the walls' axes make, and the smallest one around a point.</summary>
    internal static class RoomBounds
    {
        internal static double Area(Document doc, long levelId, UV at)
        {
            var segs = doc.Elements.OfType<Wall>().Where(w => w.LevelIdValue == levelId && w.LocationData is LocationCurve)
                .SelectMany(w => { var p = ((LocationCurve)w.LocationData).Curve.Tessellate(); return p.Zip(p.Skip(1), (a, b) => (a, b)); }).ToList();
            // a wall ending on another one (a T junction) splits it there
            var ends = segs.SelectMany(x => new[] { x.a, x.b }).ToList();
            segs = segs.SelectMany(x =>
            {
                var d = x.b - x.a; var len = d.GetLength();
                var cuts = ends.Select(p => (p - x.a).DotProduct(d) / len).Where(t => t > 1 / 304.8 && t < len - 1 / 304.8)
                    .Where(t => ends.Any(p => p.DistanceTo(x.a + d * (t / len)) < 1 / 304.8)).Distinct().OrderBy(t => t)
                    .Select(t => x.a + d * (t / len)).Prepend(x.a).Append(x.b).ToList();
                return cuts.Zip(cuts.Skip(1), (a, b) => (a, b));
            }).ToList();
            // nodes welded to 1 mm; each edge both ways; walk faces taking the first edge counter-clockwise from the way back
            var nodes = new List<UV>();
            int Node(XYZ p)
            {
                for (int i = 0; i < nodes.Count; i++) if (Math.Abs(nodes[i].U - p.X) < 1 / 304.8 && Math.Abs(nodes[i].V - p.Y) < 1 / 304.8) return i;
                nodes.Add(new UV(p.X, p.Y)); return nodes.Count - 1;
            }
            var edges = new List<(int a, int b)>();
            foreach (var (a, b) in segs) { int i = Node(a), j = Node(b); if (i != j) { edges.Add((i, j)); edges.Add((j, i)); } }
            var used = new HashSet<(int, int)>();
            double best = 0;
            foreach (var start in edges)
            {
                if (used.Contains(start)) continue;
                var loop = new List<int>(); var e = start;
                for (int guard = 0; guard < edges.Count + 1 && used.Add(e); guard++)
                {
                    loop.Add(e.a);
                    var from = nodes[e.a]; var here = nodes[e.b];
                    double inAng = Math.Atan2(from.V - here.V, from.U - here.U);
                    var next = edges.Where(x => x.a == e.b && x.b != e.a).Select(x => (x, ang: Norm(Math.Atan2(nodes[x.b].V - here.V, nodes[x.b].U - here.U) - inAng)))
                        .OrderBy(x => x.ang).Select(x => x.x).Cast<(int a, int b)?>().FirstOrDefault();
                    e = next ?? (e.b, e.a);
                }
                var pts = loop.Select(i => nodes[i]).ToList();
                double area = 0;
                for (int i = 0; i < pts.Count; i++) area += pts[i].U * pts[(i + 1) % pts.Count].V - pts[(i + 1) % pts.Count].U * pts[i].V;
                area /= -2; // the walk keeps each face on its right: bounded faces run clockwise
                if (area > 1e-9 && Inside(pts, at) && (best == 0 || area < best)) best = area;
            }
            return best;
        }

        private static double Norm(double a) { while (a <= 1e-12) a += 2 * Math.PI; while (a > 2 * Math.PI + 1e-12) a -= 2 * Math.PI; return a; }

        private static bool Inside(List<UV> poly, UV p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > p.V) != (poly[j].V > p.V) && p.U < (poly[j].U - poly[i].U) * (p.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            return inside;
        }
    }

    public partial class RoomTag : Element
    {
        internal long RoomId;
        internal UV At;
        public Room Room => Doc.GetElement(new ElementId(RoomId)) as Room;
        internal override bool DependsOn(long id) => base.DependsOn(id) || RoomId == id;
    }

    public partial class StairsType : ElementType
    {
        internal double MaxRiser = 180 / 304.8, MinTread = 250 / 304.8, MinWidth = 1000 / 304.8;
        public double MaxRiserHeight { get => MaxRiser; set { Doc.RequireTransaction(); MaxRiser = value; } }
        public double MinTreadDepth { get => MinTread; set { Doc.RequireTransaction(); MinTread = value; } }
        public double MinRunWidth => MinWidth;
    }

    public enum StairsRunJustification { Left = 0, Center = 1, Right = 2, LeftExterior = 3, RightExterior = 4 }

    public partial class Stairs : Element
    {
        internal long BaseLevelId, TopLevelId;
        internal int Desired;
        public double Height => TopZ - BaseZ;
        internal double BaseZ => (Doc.GetElement(new ElementId(BaseLevelId)) as Level)?.Elevation ?? 0;
        internal double TopZ => (Doc.GetElement(new ElementId(TopLevelId)) as Level)?.Elevation ?? 0;
        internal StairsType Type => Doc.GetElement(GetTypeId()) as StairsType;
        internal double RiserHeight => Height / DesiredRisersNumber;
        public int DesiredRisersNumber
        {
            get => Desired > 0 ? Desired : (int)Math.Ceiling(Height / (Type?.MaxRiserHeight ?? 0.6) - 1e-9);
            set { Doc.RequireTransaction(); if (value < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A stair needs two risers."); Desired = value; }
        }
        public int ActualRisersNumber => Runs().Sum(r => r.Risers);
        public ICollection<ElementId> GetStairsRuns() => Runs().Select(r => r.Id).ToList();
        internal List<StairsRun> Runs() => Doc.Elements.OfType<StairsRun>().Where(r => r.StairsIdValue == IdValue).ToList();
        internal override List<GeometryObject> BuildGeometry(Options options) => Runs().SelectMany(r => r.BuildGeometry(options) ?? new List<GeometryObject>()).ToList();
    }

    public partial class StairsRun : Element
    {
        internal long StairsIdValue;
        internal Line Path;
        internal double Width = 1000 / 304.8;
        internal int Risers;
        internal double Bottom;
        public double ActualRunWidth { get => Width; set { Doc.RequireTransaction(); if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The width must be positive."); Width = value; } }
        public double BaseElevation => Bottom;
        public double TopElevation => Bottom + Risers * ((Stairs)Doc.GetElement(new ElementId(StairsIdValue))).RiserHeight;
        public int ActualRisersNumber => Risers;
        internal override bool DependsOn(long id) => base.DependsOn(id) || StairsIdValue == id;

        /// <summary>A straight run along the path: one riser per minimum tread depth of its length and one more, as far as the stairs' risers go.</summary>
        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification)
        {
            document.RequireTransaction();
            if (!(document.GetElement(stairsId) is Stairs stairs) || !stairs.InEditScope)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stairs are not in an edit scope.");
            var tread = stairs.Type?.MinTreadDepth ?? 250 / 304.8;
            var left = stairs.DesiredRisersNumber - stairs.ActualRisersNumber;
            var risers = Math.Min(left, (int)Math.Floor(locationPath.Length / tread + 1e-9) + 1);
            if (risers < 1) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stairs have no risers left for another run.");
            var run = new StairsRun { StairsIdValue = stairs.IdValue, Path = locationPath, Risers = risers, Bottom = locationPath.GetEndPoint(0).Z };
            return document.AddElement(run, BuiltInCategory.OST_StairsRuns);
        }

        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var a = Path.GetEndPoint(0); var b = Path.GetEndPoint(1);
            return new List<GeometryObject> { Shapes.Band(a, b, Width / 2, Bottom, TopElevation) };
        }
    }

    public partial class Stairs
    {
        internal bool InEditScope;
    }

    /// <summary>
    /// Creates or edits stairs: the stairs are made in a transaction of their own, the runs in the
    /// caller's transactions inside the scope, and the check runs in a last transaction at Commit;
    /// a scope that ends uncommitted puts the document back as it was at Start.
    /// </summary>
    public partial class StairsEditScope : IDisposable
    {
        private readonly Document _doc; private readonly string _name;
        private System.Text.Json.Nodes.JsonNode _before; private Stairs _stairs;
        public StairsEditScope(Document document, string transactionName) { _doc = document; _name = transactionName; }
        public bool IsActive => _before != null;

        public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
        {
            if (IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The scope has already been started.");
            if (!(_doc.GetElement(baseLevelId) is Level b) || !(_doc.GetElement(topLevelId) is Level t) || t.Elevation <= b.Elevation)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The top level must be above the base level.");
            var before = _doc.Snapshot();
            using (var tr = new Transaction(_doc, _name))
            {
                tr.Start();
                var type = _doc.GetDefaultElementTypeId(ElementTypeGroup.StairsType);
                _stairs = _doc.AddElement(new Stairs { BaseLevelId = b.IdValue, TopLevelId = t.IdValue, LevelIdValue = b.IdValue, TypeIdValue = type.Value, InEditScope = true }, BuiltInCategory.OST_Stairs);
                tr.Commit();
            }
            _before = before;
            return _stairs.Id;
        }

        /// <summary>Stairs whose risers are too high for their type, or that have no run, are an error; fewer risers than desired a warning.</summary>
        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            if (!IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The scope has not been started.");
            using var tr = new Transaction(_doc, _name);
            var opt = tr.GetFailureHandlingOptions();
            opt.SetFailuresPreprocessor(failuresPreprocessor);
            tr.SetFailureHandlingOptions(opt);
            tr.Start();
            if (_stairs.IsValidObject)
            {
                _stairs.InEditScope = false;
                var type = _stairs.Type;
                if (_stairs.Runs().Count == 0 || (type != null && _stairs.RiserHeight > type.MaxRiserHeight + 1e-9))
                    _doc.PostFailure(new FailureMessage(FailureSeverity.Error, "Stairs: the riser height exceeds the maximum of the type, or the stairs have no run.",
                        new[] { _stairs.Id }));
                else if (_stairs.ActualRisersNumber < _stairs.DesiredRisersNumber)
                    _doc.PostFailure(new FailureMessage(FailureSeverity.Warning, "Actual number of risers is less than desired number of risers.", new[] { _stairs.Id }));
            }
            var status = tr.Commit();
            if (status == TransactionStatus.Committed) _before = null;
            return status;
        }

        public void Cancel()
        {
            if (!IsActive) return;
            _doc.Restore(_before);
            _before = null;
        }
        public void Dispose() => Cancel();
    }

    public partial class RailingType : ElementType
    {
        internal double TopRailHeight = 900 / 304.8;
    }

    public partial class Railing : Element
    {
        internal List<Curve> Path = new List<Curve>();
        public CurveLoop GetPath() => CurveLoop.Create(Path.ToList());

        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(railingTypeId) is RailingType)) throw new Autodesk.Revit.Exceptions.ArgumentException("railingTypeId is not a railing type.");
            if (!(document.GetElement(baseLevelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("baseLevelId is not a level.");
            if (curveLoop.NumberOfCurves() == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is empty.");
            var r = new Railing { Path = curveLoop.ToList(), TypeIdValue = railingTypeId.Value, LevelIdValue = baseLevelId.Value };
            r.AddParam("Base Offset", StorageType.Double, 0.0);
            return document.AddElement(r, BuiltInCategory.OST_StairsRailing);
        }

        internal override List<GeometryObject> BuildGeometry(Options options)
        {
            var z = ((Doc.GetElement(LevelId) as Level)?.Elevation ?? 0) + (LookupParameter("Base Offset")?.AsDouble() ?? 0);
            var h = (Doc.GetElement(GetTypeId()) as RailingType)?.TopRailHeight ?? 0;
            return h <= 0 ? null : Path.Select(c => (GeometryObject)Shapes.Band(c.GetEndPoint(0), c.GetEndPoint(1), 25 / 304.8, z, z + h)).ToList();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;

    public partial class Document
    {
        public Room NewRoom(Level level, UV point)
        {
            Doc.RequireTransaction();
            var r = new Room { LevelIdValue = level.IdValue, At = point, LocationData = new LocationPoint { P = new XYZ(point.U, point.V, level.Elevation) } };
            int n = 1;
            while (Doc.Elements.OfType<Room>().Any(x => x.Number == n.ToString())) n++;
            r.AddParam(BuiltInParameter.ROOM_NAME, StorageType.String, "Room");
            r.AddParam(BuiltInParameter.ROOM_NUMBER, StorageType.String, n.ToString());
            r.AddParam(BuiltInParameter.ROOM_UPPER_OFFSET, StorageType.Double, 8.0);
            r.ElementName = "Room";
            return Doc.AddElement(r, BuiltInCategory.OST_Rooms);
        }

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            Doc.RequireTransaction();
            if (!(Doc.GetElement(roomId.HostElementId) is Room)) throw new Autodesk.Revit.Exceptions.ArgumentException("roomId is not a room.");
            if (!(Doc.GetElement(viewId) is ViewPlan)) throw new Autodesk.Revit.Exceptions.ArgumentException("Room tags go in plan views.");
            var type = Doc.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.CategoryIdValue == (long)BuiltInCategory.OST_RoomTags);
            var t = new RoomTag { RoomId = roomId.HostElementId.Value, At = point, OwnerViewIdValue = viewId.Value, TypeIdValue = type?.IdValue ?? -1 };
            return Doc.AddElement(t, BuiltInCategory.OST_RoomTags);
        }
    }
}
