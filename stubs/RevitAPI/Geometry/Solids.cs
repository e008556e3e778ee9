// Stand-in for the Revit API (not Revit's code): geometry objects (Solid, PlanarFace, Mesh, GeometryElement, Options).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract partial class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = new List<GeometryObject>(objects); }

        internal GeometryElement Transformed(Transform t)
        {
            var list = new List<GeometryObject>();
            foreach (var o in _objects)
                list.Add(o switch
                {
                    Solid s => s.Transformed(t),
                    Mesh m => m.Transformed(t),
                    Curve c => c.CreateTransformed(t),
                    GeometryElement g => g.Transformed(t),
                    _ => o,
                });
            return new GeometryElement(list);
        }

        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(Points());

        internal IEnumerable<XYZ> Points()
        {
            foreach (var o in _objects)
            {
                if (o is Solid s) foreach (var f in s.PlanarFaces) foreach (var l in f.Loops) foreach (var p in l) yield return p;
                if (o is Mesh m) foreach (var p in m.Vertices) yield return p;
                if (o is Curve c) foreach (var p in c.Tessellate()) yield return p;
                if (o is GeometryElement g) foreach (var p in g.Points()) yield return p;
            }
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Closed polyhedron bounded by planar faces whose normals point outward.</summary>
    public partial class Solid : GeometryObject
    {
        private List<PlanarFace> _faces;

        internal Solid(List<PlanarFace> faces) { _faces = faces; }

        internal List<PlanarFace> PlanarFaces => _faces;

        /// <summary>
        /// Every face here is a PlanarFace, because these stub solids are only ever built from flat
        /// faces. Revit solids can also hold curved faces, such as CylindricalFace.
        /// </summary>
        public FaceArray Faces
        {
            get
            {
                var a = new FaceArray();
                foreach (var f in _faces) a.Append(f);
                return a;
            }
        }

        // Divergence theorem: V = 1/3 Σ (point on face · area vector).
        public double Volume
        {
            get
            {
                double v = 0;
                foreach (var f in _faces) v += f.Origin.DotProduct(f.FaceNormal) * f.Area;
                return v / 3;
            }
        }

        public double SurfaceArea
        {
            get { double a = 0; foreach (var f in _faces) a += f.Area; return a; }
        }

        public BoundingBoxXYZ GetBoundingBox()
        {
            var pts = new List<XYZ>();
            foreach (var f in _faces) foreach (var l in f.Loops) pts.AddRange(l);
            return BoundingBoxXYZ.Around(pts) ?? new BoundingBoxXYZ();
        }

        internal Solid Transformed(Transform t)
        {
            var faces = new List<PlanarFace>();
            foreach (var f in _faces) faces.Add(f.Transformed(t));
            return new Solid(faces) { GraphicsStyleId = GraphicsStyleId };
        }

        /// <summary>Gives each face a reference to the element (kind "face", index = face index).</summary>
        internal void AssignReferences(ElementId elementId)
        {
            for (int i = 0; i < _faces.Count; i++) _faces[i].Reference = new Reference(elementId, "face", i);
        }
    }

    public partial class FaceArray : ItemArray<Face> { }

    public abstract partial class Face : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public abstract double Area { get; }
        public abstract ElementId MaterialElementId { get; }
    }

    /// <summary>Flat face: outer loop counter-clockwise about FaceNormal, holes clockwise.</summary>
    public partial class PlanarFace : Face
    {
        private XYZ _normal, _origin, _xvec, _yvec;
        private List<List<XYZ>> _loops;
        private ElementId _material;

        internal PlanarFace(List<List<XYZ>> loops, XYZ normal = null, ElementId material = null)
        {
            _material = material ?? ElementId.InvalidElementId;
            _normal = (normal ?? Geo.AreaVector(loops[0])).Normalize();
            _loops = new List<List<XYZ>>();
            for (int i = 0; i < loops.Count; i++)
            {
                var l = new List<XYZ>(loops[i]);
                var ccw = Geo.AreaVector(l).DotProduct(_normal) > 0;
                if (ccw != (i == 0)) l.Reverse();
                _loops.Add(l);
            }
            _origin = _loops[0][0];
            _xvec = XYZ.Zero;
            var o = _loops[0];
            for (int i = 1; i < o.Count && _xvec.IsZeroLength(); i++)
            {
                var d = o[i] - _origin;
                _xvec = (d - _normal * d.DotProduct(_normal)).Normalize();
            }
            if (_xvec.IsZeroLength()) _xvec = Geo.AnyPerp(_normal);
            _yvec = _normal.CrossProduct(_xvec);
        }

        public XYZ FaceNormal => _normal;
        public XYZ Origin => _origin;
        public XYZ XVector => _xvec;
        public XYZ YVector => _yvec;
        internal List<List<XYZ>> Loops => _loops;
        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var result = new List<CurveLoop>();
            foreach (var l in _loops)
            {
                var loop = new CurveLoop();
                for (int i = 0; i < l.Count; i++) loop.Append(Line.CreateBound(l[i], l[(i + 1) % l.Count]));
                result.Add(loop);
            }
            return result;
        }
        public override ElementId MaterialElementId => _material;

        public override double Area
        {
            get { double a = 0; foreach (var l in _loops) a += Geo.AreaVector(l).DotProduct(_normal); return Math.Abs(a); }
        }

        private UV ToUV(XYZ p) { var d = p - _origin; return new UV(d.DotProduct(_xvec), d.DotProduct(_yvec)); }

        internal PlanarFace Transformed(Transform t)
        {
            var loops = new List<List<XYZ>>();
            foreach (var l in _loops) { var n = new List<XYZ>(); foreach (var p in l) n.Add(t.OfPoint(p)); loops.Add(n); }
            // Rigid or uniformly scaled transforms map normals like vectors; the constructor re-orients the loops.
            return new PlanarFace(loops, t.OfVector(_normal), _material) { Reference = Reference, GraphicsStyleId = GraphicsStyleId };
        }

        /// <summary>Triangles (counter-clockwise about the normal): holes bridged into the outer loop, then ear clipping.</summary>
        internal List<XYZ[]> Triangles()
        {
            var pts = new List<XYZ>(_loops[0]);
            var holes = new List<List<XYZ>>();
            for (int i = 1; i < _loops.Count; i++) if (_loops[i].Count >= 3) holes.Add(_loops[i]);
            holes.Sort((a, b) => MaxU(b).CompareTo(MaxU(a)));
            foreach (var h in holes) Bridge(pts, h, holes);
            var uv = pts.ConvertAll(ToUV);
            var idx = new List<int>();
            for (int i = 0; i < pts.Count; i++) idx.Add(i);
            var tris = new List<XYZ[]>();
            while (idx.Count > 3)
            {
                int ear = -1, flattest = 0; double flatCross = double.MaxValue;
                for (int k = 0; k < idx.Count && ear < 0; k++)
                {
                    int ia = idx[(k + idx.Count - 1) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
                    double cr = Cross(uv[ia], uv[ib], uv[ic]);
                    if (Math.Abs(cr) < flatCross) { flatCross = Math.Abs(cr); flattest = k; }
                    if (cr <= 1e-14) continue;
                    bool blocked = false;
                    foreach (var m in idx)
                    {
                        if (m == ia || m == ib || m == ic) continue;
                        var p = uv[m];
                        if (p.IsAlmostEqualTo(uv[ia]) || p.IsAlmostEqualTo(uv[ib]) || p.IsAlmostEqualTo(uv[ic])) continue;
                        if (Cross(uv[ia], uv[ib], p) >= 0 && Cross(uv[ib], uv[ic], p) >= 0 && Cross(uv[ic], uv[ia], p) >= 0) { blocked = true; break; }
                    }
                    if (!blocked) ear = k;
                }
                if (ear < 0) { idx.RemoveAt(flattest); continue; } // degenerate: drop the flattest vertex
                int a2 = idx[(ear + idx.Count - 1) % idx.Count], c2 = idx[(ear + 1) % idx.Count];
                tris.Add(new[] { pts[a2], pts[idx[ear]], pts[c2] });
                idx.RemoveAt(ear);
            }
            if (idx.Count == 3 && Cross(uv[idx[0]], uv[idx[1]], uv[idx[2]]) > 1e-14) tris.Add(new[] { pts[idx[0]], pts[idx[1]], pts[idx[2]] });
            return tris;
        }

        private double MaxU(List<XYZ> l) { double m = double.MinValue; foreach (var p in l) m = Math.Max(m, ToUV(p).U); return m; }
        private static double Cross(UV a, UV b, UV c) => (b - a).CrossProduct(c - a);

        // Splices hole h into polygon pts through the nearest polygon vertex visible from h's rightmost vertex.
        private void Bridge(List<XYZ> pts, List<XYZ> h, List<List<XYZ>> holes)
        {
            int mi = 0;
            for (int i = 1; i < h.Count; i++) if (ToUV(h[i]).U > ToUV(h[mi]).U) mi = i;
            var m = ToUV(h[mi]);
            var order = new List<int>();
            for (int i = 0; i < pts.Count; i++) order.Add(i);
            order.Sort((a, b) => ToUV(pts[a]).DistanceTo(m).CompareTo(ToUV(pts[b]).DistanceTo(m)));
            int vi = order[0];
            foreach (var cand in order)
            {
                var v = ToUV(pts[cand]);
                bool clear = !Crosses(m, v, pts) && !Crosses(m, v, h);
                foreach (var o in holes) if (clear && o != h) clear = !Crosses(m, v, o);
                if (clear) { vi = cand; break; }
            }
            var splice = new List<XYZ>();
            for (int k = 0; k <= h.Count; k++) splice.Add(h[(mi + k) % h.Count]);
            splice.Add(pts[vi]);
            pts.InsertRange(vi + 1, splice);
        }

        private bool Crosses(UV a, UV b, List<XYZ> loop)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                var c = ToUV(loop[i]); var d = ToUV(loop[(i + 1) % loop.Count]);
                if (c.IsAlmostEqualTo(a) || c.IsAlmostEqualTo(b) || d.IsAlmostEqualTo(a) || d.IsAlmostEqualTo(b)) continue;
                double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
                if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            }
            return false;
        }
    }

    /// <summary>Triangle mesh (no volume claim).</summary>
    public partial class Mesh : GeometryObject
    {
        private List<XYZ> _vertices;
        private List<int> _indices;
        private ElementId _material;

        internal Mesh(List<XYZ> vertices, List<int> indices, ElementId material)
        {
            _vertices = vertices; _indices = indices; _material = material ?? ElementId.InvalidElementId;
        }

        public IList<XYZ> Vertices => _vertices;
        public int NumTriangles => _indices.Count / 3;
        public ElementId MaterialElementId => _material;
        internal List<int> Indices => _indices; // three per triangle

        internal Mesh Transformed(Transform t)
        {
            var v = _vertices.ConvertAll(t.OfPoint);
            var idx = new List<int>(_indices);
            if (t.HasReflection) for (int i = 0; i + 2 < idx.Count; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
            return new Mesh(v, idx, _material) { GraphicsStyleId = GraphicsStyleId };
        }
    }
}
