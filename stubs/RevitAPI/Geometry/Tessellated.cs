// Stand-in for the Revit API (not Revit's code): TessellatedShapeBuilder, which turns face sets into solids or meshes.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Salvage, Abort }
    public enum TessellatedShapeBuilderOutcome { Nothing, Mesh, Solid, Mixed }

    public partial class TessellatedFace
    {
        private List<List<XYZ>> _loops;
        private ElementId _materialId;

        public TessellatedFace(IList<XYZ> outerLoop, ElementId materialId)
        {
            _loops = new List<List<XYZ>> { new List<XYZ>(outerLoop) };
            _materialId = materialId ?? ElementId.InvalidElementId;
        }

        public ElementId MaterialId { get => _materialId; set => _materialId = value ?? ElementId.InvalidElementId; }
        internal List<List<XYZ>> Loops => _loops;
    }

    public partial class TessellatedShapeBuilderResult
    {
        private TessellatedShapeBuilderOutcome _outcome;
        private List<GeometryObject> _objects;
        private bool _invalid;

        internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, List<GeometryObject> objects, bool invalid)
        {
            _outcome = outcome; _objects = objects; _invalid = invalid;
        }

        public TessellatedShapeBuilderOutcome Outcome => _outcome;
        public bool HasInvalidData => _invalid;
        public IList<GeometryObject> GetGeometricalObjects() => new List<GeometryObject>(_objects);
    }

    public partial class TessellatedShapeBuilder
    {
        private const double WeldTol = 1e-4; // ft
        private List<List<TessellatedFace>> _sets = new List<List<TessellatedFace>>();
        private List<TessellatedFace> _open;
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilder() { }

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// This stub ignores isSolid, unlike Revit, which uses it to say whether the face set is
        /// meant to form a closed solid. Here Build tries every set as a solid unless Target is
        /// Mesh.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (_open != null) throw new InvalidOperationException("A face set is already open.");
            _open = new List<TessellatedFace>();
        }

        public void AddFace(TessellatedFace face)
        {
            if (_open == null) throw new InvalidOperationException("No face set is open.");
            _open.Add(face ?? throw new ArgumentNullException(nameof(face)));
        }

        public void CloseConnectedFaceSet()
        {
            if (_open == null) throw new InvalidOperationException("No face set is open.");
            _sets.Add(_open);
            _open = null;
        }

        public void Clear() { _sets.Clear(); _open = null; _result = null; }

        public TessellatedShapeBuilderResult GetBuildResult()
            => _result ?? throw new InvalidOperationException("Build has not been called.");

        /// <summary>Each face set becomes a Solid when it closes into a consistently oriented shell, else follows Fallback.</summary>
        public void Build()
        {
            if (_open != null) throw new InvalidOperationException("A face set is still open.");
            var objects = new List<GeometryObject>();
            bool solids = false, meshes = false, invalid = false;
            foreach (var set in _sets)
            {
                var faces = Clean(set, ref invalid);
                if (faces.Count == 0) continue;
                Solid solid = Target == TessellatedShapeBuilderTarget.Mesh ? null : TrySolid(faces);
                if (solid != null) { solid.GraphicsStyleId = GraphicsStyleId; objects.Add(solid); solids = true; continue; }
                if (Target == TessellatedShapeBuilderTarget.Solid && Fallback == TessellatedShapeBuilderFallback.Abort)
                {
                    _result = new TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome.Nothing, new List<GeometryObject>(), true);
                    return;
                }
                var mesh = ToMesh(faces);
                if (mesh.NumTriangles == 0) continue;
                mesh.GraphicsStyleId = GraphicsStyleId;
                objects.Add(mesh); meshes = true;
            }
            var outcome = solids && meshes ? TessellatedShapeBuilderOutcome.Mixed
                : solids ? TessellatedShapeBuilderOutcome.Solid
                : meshes ? TessellatedShapeBuilderOutcome.Mesh : TessellatedShapeBuilderOutcome.Nothing;
            _result = new TessellatedShapeBuilderResult(outcome, objects, invalid);
        }

        private sealed class CleanFace { public List<List<int>> Loops; public ElementId Material; public bool Planar; }
        [NonSerialized] private PointWelder _weld;

        // Welds vertices, drops repeated points and degenerate faces.
        private List<CleanFace> Clean(List<TessellatedFace> set, ref bool invalid)
        {
            _weld = new PointWelder(WeldTol);
            var res = new List<CleanFace>();
            foreach (var f in set)
            {
                var loops = new List<List<int>>();
                foreach (var l in f.Loops)
                {
                    var idx = new List<int>();
                    foreach (var p in l) { int k = _weld.Index(p); if (idx.Count == 0 || idx[idx.Count - 1] != k) idx.Add(k); }
                    while (idx.Count > 1 && idx[0] == idx[idx.Count - 1]) idx.RemoveAt(idx.Count - 1);
                    if (idx.Count >= 3) loops.Add(idx);
                }
                if (loops.Count == 0) { invalid = true; continue; }
                var pts = loops[0].ConvertAll(i => _weld.Points[i]);
                var a = Geo.AreaVector(pts);
                if (a.GetLength() < 1e-10) { invalid = true; continue; }
                var n = a.Normalize();
                bool planar = true;
                foreach (var l in loops) foreach (var i in l) if (Math.Abs((_weld.Points[i] - pts[0]).DotProduct(n)) > WeldTol) planar = false;
                res.Add(new CleanFace { Loops = loops, Material = f.MaterialId, Planar = planar });
            }
            return res;
        }

        private Solid TrySolid(List<CleanFace> faces)
        {
            // Closed and consistently oriented: every directed edge is used once, and its reverse once.
            var count = new Dictionary<(int, int), int>();
            foreach (var f in faces)
                foreach (var l in f.Loops)
                    for (int i = 0; i < l.Count; i++)
                    {
                        var e = (l[i], l[(i + 1) % l.Count]);
                        count[e] = count.TryGetValue(e, out var c) ? c + 1 : 1;
                    }
            foreach (var kv in count)
                if (kv.Value != 1 || !count.TryGetValue((kv.Key.Item2, kv.Key.Item1), out var r) || r != 1) return null;
            var planar = new List<PlanarFace>();
            foreach (var f in faces)
            {
                var loops = f.Loops.ConvertAll(l => l.ConvertAll(i => _weld.Points[i]));
                if (f.Planar)
                    planar.Add(new PlanarFace(loops, Geo.AreaVector(loops[0]), f.Material));
                else
                    foreach (var t in Fan(loops[0])) planar.Add(new PlanarFace(new List<List<XYZ>> { t }, null, f.Material));
            }
            var solid = new Solid(planar);
            var v = solid.Volume;
            if (Math.Abs(v) < 1e-12) return null;
            if (v < 0)
            {
                // Inside-out shell: turn every face around.
                var flipped = new List<PlanarFace>();
                foreach (var f in planar) flipped.Add(new PlanarFace(f.Loops.ConvertAll(l => { var c = new List<XYZ>(l); c.Reverse(); return c; }), -f.FaceNormal, f.MaterialElementId));
                solid = new Solid(flipped);
            }
            return solid;
        }

        private Mesh ToMesh(List<CleanFace> faces)
        {
            var verts = new List<XYZ>(); var idx = new List<int>(); var map = new Dictionary<int, int>();
            ElementId mat = faces.Count > 0 ? faces[0].Material : null;
            foreach (var f in faces)
            {
                var loops = f.Loops.ConvertAll(l => l.ConvertAll(i => _weld.Points[i]));
                var tris = f.Planar ? new PlanarFace(loops, Geo.AreaVector(loops[0])).Triangles() : Fan(loops[0]).ConvertAll(t => t.ToArray());
                foreach (var t in tris)
                    foreach (var p in t)
                    {
                        int k = _weld.Index(p);
                        if (!map.TryGetValue(k, out var m)) { map[k] = m = verts.Count; verts.Add(_weld.Points[k]); }
                        idx.Add(m);
                    }
            }
            return new Mesh(verts, idx, mat);
        }

        private static List<List<XYZ>> Fan(List<XYZ> l)
        {
            var r = new List<List<XYZ>>();
            for (int i = 1; i + 1 < l.Count; i++)
                if ((l[i] - l[0]).CrossProduct(l[i + 1] - l[0]).GetLength() > 1e-12) r.Add(new List<XYZ> { l[0], l[i], l[i + 1] });
            return r;
        }
    }
}
