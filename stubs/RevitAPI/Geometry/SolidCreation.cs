// Stand-in for the Revit API (not Revit's code): extrusions and boolean operations (BSP-tree CSG) on solids.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Union, Difference, Intersect }

    public partial class GeometryCreationUtilities
    {
        /// <summary>First loop outer, later loops holes; arcs and ellipses are tessellated.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("No profile loops.", nameof(profileLoops));
            var dir = extrusionDir.Normalize();
            if (dir.IsZeroLength()) throw new ArgumentException("The extrusion direction is zero length.", nameof(extrusionDir));
            if (Math.Abs(extrusionDist) < 1e-9) throw new ArgumentException("The extrusion distance is zero.", nameof(extrusionDist));
            var d = dir * extrusionDist;
            var loops = new List<List<XYZ>>();
            for (int i = 0; i < profileLoops.Count; i++)
            {
                var cl = profileLoops[i];
                if (cl.IsOpen()) throw new ArgumentException("Profile loop " + i + " is not closed.", nameof(profileLoops));
                var pts = cl.Polygon();
                if (pts.Count < 3) throw new ArgumentException("Profile loop " + i + " is degenerate.", nameof(profileLoops));
                // Outer loop counter-clockwise seen from the far end of d, holes clockwise.
                if ((Geo.AreaVector(pts).DotProduct(d) > 0) != (i == 0)) pts.Reverse();
                loops.Add(pts);
            }
            var area = Geo.AreaVector(loops[0]);
            if (area.DotProduct(d) < 1e-12) throw new ArgumentException("The extrusion direction lies in the profile plane.", nameof(extrusionDir));
            var n = area.Normalize();
            var faces = new List<PlanarFace> { new PlanarFace(loops, -n) };
            var top = loops.ConvertAll(l => l.ConvertAll(p => p + d));
            faces.Add(new PlanarFace(top, n));
            // Each profile edge becomes one flat four-sided side face, so a tessellated arc comes
            // out as a run of PlanarFace facets. Revit instead builds curved side faces, such as
            // CylindricalFace, from arcs.
            foreach (var l in loops)
                for (int i = 0; i < l.Count; i++)
                {
                    var a = l[i]; var b = l[(i + 1) % l.Count];
                    faces.Add(new PlanarFace(new List<List<XYZ>> { new List<XYZ> { a, b, b + d, a + d } }));
                }
            return new Solid(faces);
        }
    }

    public partial class BooleanOperationsUtils
    {
        /// <summary>
        /// This stub never reports failure. It always returns a Solid built from whatever polygons
        /// the BSP clipping leaves, which can have no faces at all, for example when two solids do
        /// not overlap and are intersected. Revit throws InvalidOperationException when it cannot
        /// perform the boolean operation.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var a = new Csg.Node(Csg.FromSolid(solid0));
            var b = new Csg.Node(Csg.FromSolid(solid1));
            switch (booleanType)
            {
                case BooleanOperationsType.Union:
                    a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert(); a.Build(b.AllPolygons());
                    break;
                case BooleanOperationsType.Difference:
                    a.Invert(); a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert(); a.Build(b.AllPolygons()); a.Invert();
                    break;
                case BooleanOperationsType.Intersect:
                    a.Invert(); b.ClipTo(a); b.Invert(); a.ClipTo(b); b.ClipTo(a); a.Build(b.AllPolygons()); a.Invert();
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(booleanType));
            }
            return Csg.ToSolid(a.AllPolygons());
        }
    }

    /// <summary>BSP-tree constructive solid geometry on convex polygons (local, not persisted).</summary>
    internal static class Csg
    {
        private const double Eps = 1e-6;

        internal sealed class Poly
        {
            public List<XYZ> V; public XYZ N; public double W;
            public Poly(List<XYZ> v, XYZ n, double w) { V = v; N = n; W = w; }
            public Poly Flipped() { var v = new List<XYZ>(V); v.Reverse(); return new Poly(v, -N, -W); }
        }

        public static List<Poly> FromSolid(Solid s)
        {
            var list = new List<Poly>();
            foreach (var f in s.PlanarFaces)
            {
                var n = f.FaceNormal; var w = n.DotProduct(f.Origin);
                foreach (var t in f.Triangles()) list.Add(new Poly(new List<XYZ>(t), n, w));
            }
            return list;
        }

        // Sorts a polygon against plane (n, w) into the four lists; spanning polygons are cut in two.
        private static void Split(XYZ n, double w, Poly p, List<Poly> cf, List<Poly> cb, List<Poly> front, List<Poly> back)
        {
            int type = 0; var types = new int[p.V.Count];
            for (int i = 0; i < p.V.Count; i++)
            {
                var t = n.DotProduct(p.V[i]) - w;
                types[i] = t < -Eps ? 2 : t > Eps ? 1 : 0;
                type |= types[i];
            }
            switch (type)
            {
                case 0: (n.DotProduct(p.N) > 0 ? cf : cb).Add(p); break;
                case 1: front.Add(p); break;
                case 2: back.Add(p); break;
                default:
                    var f = new List<XYZ>(); var b = new List<XYZ>();
                    for (int i = 0; i < p.V.Count; i++)
                    {
                        int j = (i + 1) % p.V.Count; int ti = types[i], tj = types[j];
                        var vi = p.V[i]; var vj = p.V[j];
                        if (ti != 2) f.Add(vi);
                        if (ti != 1) b.Add(vi);
                        if ((ti | tj) == 3)
                        {
                            var t = (w - n.DotProduct(vi)) / n.DotProduct(vj - vi);
                            var v = vi + (vj - vi) * t;
                            f.Add(v); b.Add(v);
                        }
                    }
                    if (f.Count >= 3) front.Add(new Poly(f, p.N, p.W));
                    if (b.Count >= 3) back.Add(new Poly(b, p.N, p.W));
                    break;
            }
        }

        internal sealed class Node
        {
            XYZ _n; double _w; Node _front, _back; List<Poly> _polys = new List<Poly>();
            public Node(List<Poly> polys) { Build(polys); }
            Node() { }

            public void Invert()
            {
                for (int i = 0; i < _polys.Count; i++) _polys[i] = _polys[i].Flipped();
                if (_n != null) { _n = -_n; _w = -_w; }
                _front?.Invert(); _back?.Invert();
                (_front, _back) = (_back, _front);
            }

            public List<Poly> ClipPolygons(List<Poly> polys)
            {
                if (_n == null) return new List<Poly>(polys);
                var f = new List<Poly>(); var b = new List<Poly>();
                foreach (var p in polys) Split(_n, _w, p, f, b, f, b);
                if (_front != null) f = _front.ClipPolygons(f);
                b = _back != null ? _back.ClipPolygons(b) : new List<Poly>();
                f.AddRange(b);
                return f;
            }

            public void ClipTo(Node other)
            {
                _polys = other.ClipPolygons(_polys);
                _front?.ClipTo(other); _back?.ClipTo(other);
            }

            public List<Poly> AllPolygons()
            {
                var r = new List<Poly>(_polys);
                if (_front != null) r.AddRange(_front.AllPolygons());
                if (_back != null) r.AddRange(_back.AllPolygons());
                return r;
            }

            public void Build(List<Poly> polys)
            {
                if (polys.Count == 0) return;
                if (_n == null) { _n = polys[0].N; _w = polys[0].W; }
                var f = new List<Poly>(); var b = new List<Poly>();
                foreach (var p in polys) Split(_n, _w, p, _polys, _polys, f, b);
                if (f.Count > 0) (_front ??= new Node()).Build(f);
                if (b.Count > 0) (_back ??= new Node()).Build(b);
            }
        }

        /// <summary>Welds the polygons, merges coplanar ones into faces with loops, and makes a Solid.</summary>
        public static Solid ToSolid(List<Poly> polys)
        {
            var weld = new PointWelder(Eps);
            var groups = new List<(XYZ n, double w, List<List<int>> polys)>();
            foreach (var p in polys)
            {
                var idx = new List<int>();
                foreach (var v in p.V) { int k = weld.Index(v); if (idx.Count == 0 || idx[idx.Count - 1] != k) idx.Add(k); }
                while (idx.Count > 1 && idx[0] == idx[idx.Count - 1]) idx.RemoveAt(idx.Count - 1);
                if (idx.Count < 3) continue;
                if (Geo.AreaVector(idx.ConvertAll(i => weld.Points[i])).GetLength() < 1e-12) continue;
                int g = groups.FindIndex(x => x.n.DotProduct(p.N) > 1 - 1e-9 && Math.Abs(x.w - p.W) < Eps);
                if (g < 0) { groups.Add((p.N, p.W, new List<List<int>>())); g = groups.Count - 1; }
                groups[g].polys.Add(idx);
            }
            var faces = new List<PlanarFace>();
            foreach (var g in groups) faces.AddRange(MergeGroup(g.n, g.polys, weld.Points));
            return new Solid(faces);
        }

        private static List<PlanarFace> MergeGroup(XYZ n, List<List<int>> polys, List<XYZ> pts)
        {
            var used = new HashSet<int>();
            foreach (var p in polys) used.UnionWith(p);
            // Directed edges, split where another vertex of the group lies on them (T-junctions).
            var count = new Dictionary<(int, int), int>();
            foreach (var p in polys)
                for (int i = 0; i < p.Count; i++)
                {
                    int a = p[i], b = p[(i + 1) % p.Count];
                    var ab = pts[b] - pts[a]; double len2 = ab.DotProduct(ab);
                    var on = new List<(double, int)>();
                    foreach (var m in used)
                    {
                        if (m == a || m == b) continue;
                        var t = (pts[m] - pts[a]).DotProduct(ab) / len2;
                        if (t <= 1e-9 || t >= 1 - 1e-9) continue;
                        if ((pts[a] + ab * t).DistanceTo(pts[m]) < Eps) on.Add((t, m));
                    }
                    on.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                    int prev = a;
                    foreach (var (_, m) in on) { Add(count, prev, m); prev = m; }
                    Add(count, prev, b);
                }
            // Remaining edges (interior ones cancel out) chain into boundary loops.
            var outgoing = new Dictionary<int, List<int>>();
            int total = 0;
            foreach (var kv in count)
                for (int k = 0; k < kv.Value; k++)
                {
                    if (!outgoing.TryGetValue(kv.Key.Item1, out var l)) outgoing[kv.Key.Item1] = l = new List<int>();
                    l.Add(kv.Key.Item2); total++;
                }
            var loops = new List<List<XYZ>>();
            bool ok = true;
            while (ok && total > 0)
            {
                int start = -1;
                foreach (var kv in outgoing) if (kv.Value.Count > 0) { start = kv.Key; break; }
                var loop = new List<XYZ>(); int cur = start;
                do
                {
                    if (!outgoing.TryGetValue(cur, out var l) || l.Count == 0) { ok = false; break; }
                    loop.Add(pts[cur]);
                    int next = l[l.Count - 1]; l.RemoveAt(l.Count - 1); total--;
                    cur = next;
                } while (cur != start);
                if (ok) loops.Add(DropCollinear(loop));
            }
            if (!ok)
            {
                // Boundary did not chain: keep the polygons as separate faces.
                var raw = new List<PlanarFace>();
                foreach (var p in polys) raw.Add(new PlanarFace(new List<List<XYZ>> { p.ConvertAll(i => pts[i]) }, n));
                return raw;
            }
            var outers = new List<List<XYZ>>(); var holes = new List<List<XYZ>>();
            foreach (var l in loops)
            {
                if (l.Count < 3) continue;
                var a = Geo.AreaVector(l).DotProduct(n);
                if (Math.Abs(a) < 1e-12) continue;
                (a > 0 ? outers : holes).Add(l);
            }
            var byOuter = outers.ConvertAll(o => new List<List<XYZ>> { o });
            var x = Geo.AnyPerp(n); var y = n.CrossProduct(x);
            foreach (var h in holes)
            {
                int best = -1; double bestArea = double.MaxValue;
                for (int i = 0; i < outers.Count; i++)
                {
                    var area = Geo.AreaVector(outers[i]).GetLength();
                    if (area < bestArea && Inside(outers[i], h[0], x, y)) { best = i; bestArea = area; }
                }
                if (best >= 0) byOuter[best].Add(h);
            }
            return byOuter.ConvertAll(ls => new PlanarFace(ls, n));
        }

        private static void Add(Dictionary<(int, int), int> count, int a, int b)
        {
            if (count.TryGetValue((b, a), out var c) && c > 0) { if (c == 1) count.Remove((b, a)); else count[(b, a)] = c - 1; return; }
            count[(a, b)] = count.TryGetValue((a, b), out var d) ? d + 1 : 1;
        }

        private static List<XYZ> DropCollinear(List<XYZ> l)
        {
            var r = new List<XYZ>(l);
            for (int i = 0; i < r.Count && r.Count > 3;)
            {
                var a = r[(i + r.Count - 1) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                if ((b - a).CrossProduct(c - b).GetLength() < 1e-9 * Math.Max(1e-9, (c - a).GetLength()) && (b - a).DotProduct(c - b) > 0) r.RemoveAt(i);
                else i++;
            }
            return r;
        }

        private static bool Inside(List<XYZ> poly, XYZ p, XYZ x, XYZ y)
        {
            bool inside = false; double qu = p.DotProduct(x), qv = p.DotProduct(y);
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double au = poly[i].DotProduct(x), av = poly[i].DotProduct(y), bu = poly[j].DotProduct(x), bv = poly[j].DotProduct(y);
                if ((av > qv) != (bv > qv) && qu < (bu - au) * (qv - av) / (bv - av) + au) inside = !inside;
            }
            return inside;
        }
    }
}
