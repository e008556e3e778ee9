// Stand-in for the Revit API (not Revit's code): CurveLoop, a chain of contiguous curves, with offsetting.
using System;
using System.Collections;
using System.Collections.Generic;
using ArgumentsInconsistentException = Autodesk.Revit.Exceptions.ArgumentsInconsistentException;

namespace Autodesk.Revit.DB
{
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private List<Curve> _curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
        {
            var r = new CurveLoop();
            foreach (var c in loop._curves) r._curves.Add(c.CreateTransformed(transform));
            return r;
        }

        /// <summary>Appends a curve that must start where the last one ends.</summary>
        public void Append(Curve curve)
        {
            if (curve is null) throw new ArgumentNullException(nameof(curve));
            // IsBound is always true in this stub, so this check never throws here; in Revit an
            // unbound curve, such as one made by Line.CreateUnbound, is rejected.
            if (!curve.IsBound) throw new ArgumentException("The curve must be bound.", nameof(curve));
            if (_curves.Count > 0)
            {
                var last = _curves[_curves.Count - 1].GetEndPoint(1);
                if (last.DistanceTo(curve.GetEndPoint(0)) > Geo.JoinTolerance)
                    throw new ArgumentException("The curve does not start where the previous curve of the loop ends; the loop would not be contiguous.", nameof(curve));
            }
            _curves.Add(curve);
        }

        public int NumberOfCurves() => _curves.Count;

        public bool IsOpen() => _curves.Count == 0
            || _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) > Geo.JoinTolerance;

        public double GetExactLength()
        {
            double s = 0;
            foreach (var c in _curves) s += c.Length;
            return s;
        }

        /// <summary>Tessellated vertices of the loop, without repeating the closing point.</summary>
        internal List<XYZ> Polygon()
        {
            var pts = new List<XYZ>();
            foreach (var c in _curves)
            {
                var t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]);
            }
            if (IsOpen() && _curves.Count > 0) pts.Add(_curves[_curves.Count - 1].GetEndPoint(1));
            return pts;
        }

        public bool IsCounterclockwise(XYZ normal)
        {
            if (IsOpen()) throw new InvalidOperationException("The curve loop is not closed.");
            return Geo.AreaVector(Polygon()).DotProduct(normal) > 0;
        }

        // Newell normal, or for a degenerate loop the normal of the first non-collinear triple.
        private XYZ PlaneNormal(List<XYZ> pts)
        {
            var n = pts.Count < 3 ? XYZ.Zero : Geo.AreaVector(pts);
            for (int i = 2; i < pts.Count && n.GetLength() < 1e-12; i++) n = (pts[1] - pts[0]).CrossProduct(pts[i] - pts[0]);
            return n.Normalize();
        }

        public bool HasPlane()
        {
            var pts = Polygon();
            var n = PlaneNormal(pts);
            if (n.IsZeroLength()) return false;
            foreach (var p in pts) if (Math.Abs((p - pts[0]).DotProduct(n)) > 1e-6) return false;
            return true;
        }

        public Plane GetPlane()
        {
            if (!HasPlane()) throw new InvalidOperationException("The curve loop is not planar.");
            var pts = Polygon(); var n = PlaneNormal(pts);
            var x = (pts[1] - pts[0]).Normalize();
            return Plane.CreateByOriginAndBasis(pts[0], x, n.CrossProduct(x));
        }

        /// <summary>Reverses the loop's direction in place.</summary>
        public void Flip()
        {
            var r = new List<Curve>(_curves.Count);
            for (int i = _curves.Count - 1; i >= 0; i--) r.Add(_curves[i].CreateReversed());
            _curves = r;
        }

        /// <summary>
        /// Offsets every curve by offsetDist along tangent × normal, so a positive distance grows a loop
        /// that runs counter-clockwise about the normal and shrinks a clockwise one. Corners between lines
        /// are mitred; arcs change radius; other gaps are bridged with short lines.
        /// </summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var n = normal.Normalize();
            var src = original._curves;
            int count = src.Count;
            if (count == 0) return new CurveLoop();
            bool closed = !original.IsOpen();
            var starts = new XYZ[count];
            var ends = new XYZ[count];
            for (int i = 0; i < count; i++)
            {
                var c = src[i];
                var t0 = c.Tangent(c.GetEndParameter(0)).Normalize();
                var t1 = c.Tangent(c.GetEndParameter(1)).Normalize();
                starts[i] = c.GetEndPoint(0) + t0.CrossProduct(n) * offsetDist;
                ends[i] = c.GetEndPoint(1) + t1.CrossProduct(n) * offsetDist;
            }
            var bridges = new XYZ[count][];
            for (int i = 0; i < count; i++)
            {
                int j = i + 1;
                if (j == count) { if (!closed) break; j = 0; }
                if (ends[i].DistanceTo(starts[j]) <= 1e-9) continue;
                if (src[i] is Line a && src[j] is Line b && MiterPoint(ends[i], a.Direction, starts[j], b.Direction, n) is XYZ x)
                {
                    ends[i] = x; starts[j] = x;
                }
                else bridges[i] = new[] { ends[i], starts[j] };
            }
            var result = new CurveLoop();
            for (int i = 0; i < count; i++)
            {
                var c = src[i];
                if (c is Line)
                {
                    if (starts[i].DistanceTo(ends[i]) >= Geo.ShortCurveTolerance) result._curves.Add(new Line(starts[i], ends[i]));
                }
                else if (c is Arc arc)
                {
                    var grow = arc.Normal.DotProduct(n) > 0 ? offsetDist : -offsetDist;
                    var r = arc.Radius + grow;
                    if (r <= 1e-9) throw new ArgumentsInconsistentException("The offset collapses an arc of the loop.");
                    result._curves.Add(new Arc(arc.Center, r, arc.GetEndParameter(0), arc.GetEndParameter(1), arc.XDirection, arc.YDirection));
                }
                else
                {
                    // Other curves: offset the tessellation as a chain of lines.
                    var pts = c.Tessellate();
                    XYZ prev = starts[i];
                    for (int k = 1; k < pts.Count; k++)
                    {
                        var tan = c.Tangent(c.GetEndParameter(0) + (c.GetEndParameter(1) - c.GetEndParameter(0)) * k / (pts.Count - 1)).Normalize();
                        var q = k == pts.Count - 1 ? ends[i] : pts[k] + tan.CrossProduct(n) * offsetDist;
                        if (prev.DistanceTo(q) >= Geo.ShortCurveTolerance) { result._curves.Add(new Line(prev, q)); prev = q; }
                    }
                }
                if (bridges[i] != null && bridges[i][0].DistanceTo(bridges[i][1]) >= Geo.JoinTolerance)
                    result._curves.Add(new Line(bridges[i][0], bridges[i][1]));
            }
            // Re-join tiny gaps left by dropped short pieces so the loop stays contiguous.
            for (int i = 0; i < result._curves.Count; i++)
            {
                int j = (i + 1) % result._curves.Count;
                if (j == 0 && !closed) break;
                var e = result._curves[i].GetEndPoint(1); var s = result._curves[j].GetEndPoint(0);
                if (e.DistanceTo(s) > 1e-9 && result._curves[j] is Line l) result._curves[j] = new Line(e, l.GetEndPoint(1));
            }
            return result;
        }

        // Intersection of two lines through p (dir u) and q (dir v) lying in the plane of normal n.
        private static XYZ MiterPoint(XYZ p, XYZ u, XYZ q, XYZ v, XYZ n)
        {
            var uxv = u.CrossProduct(v);
            var den = uxv.DotProduct(n);
            if (Math.Abs(den) < 1e-9) return null;
            var s = (q - p).CrossProduct(v).DotProduct(n) / den;
            return p + u * s;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
