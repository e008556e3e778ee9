// Stand-in for the Revit API (not Revit's code): curves (Line, Arc, Ellipse) and curve arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using ArgumentsInconsistentException = Autodesk.Revit.Exceptions.ArgumentsInconsistentException;

namespace Autodesk.Revit.DB
{
    /// <summary>A bound parametric curve; raw parameters run from StartParam to EndParam.</summary>
    public abstract partial class Curve : GeometryObject
    {
        public Reference Reference { get; internal set; }

        internal abstract double StartParam { get; }
        internal abstract double EndParam { get; }
        internal abstract XYZ PointAt(double t);
        internal abstract XYZ Tangent(double t); // first derivative
        internal virtual int Segments => 24;

        /// <summary>
        /// Always true in this stub, which has no unbound curves; in Revit an unbound line or arc
        /// (from Line.CreateUnbound or MakeUnbound) reports false.
        /// </summary>
        public bool IsBound => true;
        public abstract double Length { get; }

        public XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index));
            return PointAt(index == 0 ? StartParam : EndParam);
        }

        public double GetEndParameter(int index) => index == 0 ? StartParam : EndParam;
        public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? StartParam + parameter * (EndParam - StartParam) : parameter);

        /// <summary>
        /// Points are spread evenly in the parameter: two for a line, and for an arc or ellipse
        /// about 24 per full turn, at least two segments. Revit picks its tessellation points from
        /// its own tolerance, so point counts and positions differ from this stub.
        /// </summary>
        public virtual IList<XYZ> Tessellate()
        {
            int n = Math.Max(1, Segments);
            var pts = new List<XYZ>(n + 1);
            for (int i = 0; i <= n; i++) pts.Add(PointAt(StartParam + (EndParam - StartParam) * i / n));
            return pts;
        }

        /// <summary>Closest point on the curve: sampling then ternary search; exact in Line and Arc.</summary>
        public virtual IntersectionResult Project(XYZ point)
        {
            const int n = 128;
            double a = StartParam, b = EndParam, step = (b - a) / n, best = a, bd = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                var t = a + step * i; var d = PointAt(t).DistanceTo(point);
                if (d < bd) { bd = d; best = t; }
            }
            double lo = Math.Max(a, best - step), hi = Math.Min(b, best + step);
            for (int k = 0; k < 60; k++)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (PointAt(m1).DistanceTo(point) < PointAt(m2).DistanceTo(point)) hi = m2; else lo = m1;
            }
            var tt = (lo + hi) / 2; var p = PointAt(tt);
            return new IntersectionResult(p, tt, p.DistanceTo(point));
        }

        public double Distance(XYZ point) => Project(point).Distance;
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();

        internal static void CheckLength(double length)
        {
            if (length < Geo.ShortCurveTolerance)
                throw new ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
        }

        internal static (XYZ x, XYZ y) Axes(XYZ xAxis, XYZ yAxis)
        {
            var x = xAxis.Normalize();
            var y = (yAxis - x * x.DotProduct(yAxis)).Normalize();
            if (x.IsZeroLength() || y.IsZeroLength()) throw new ArgumentsInconsistentException("The axes must be independent.");
            return (x, y);
        }

        internal static void CheckSweep(double start, double end)
        {
            if (!(end > start) || end - start > 2 * Math.PI + 1e-9)
                throw new ArgumentsInconsistentException("The end parameter must be greater than the start and within one turn of it.");
        }
    }

    public partial class Line : Curve
    {
        private XYZ _p0, _p1;

        internal Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 is null || endpoint2 is null) throw new ArgumentNullException(endpoint1 is null ? nameof(endpoint1) : nameof(endpoint2));
            CheckLength(endpoint1.DistanceTo(endpoint2));
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Origin => _p0;
        public XYZ Direction => (_p1 - _p0).Normalize();
        public override double Length => _p0.DistanceTo(_p1);
        internal override double StartParam => 0;
        internal override double EndParam => Length;
        internal override XYZ PointAt(double t) => _p0 + Direction * t;
        internal override XYZ Tangent(double t) => Direction;
        public override IList<XYZ> Tessellate() => new List<XYZ> { _p0, _p1 };

        public override IntersectionResult Project(XYZ point)
        {
            var t = Math.Max(0, Math.Min(Length, (point - _p0).DotProduct(Direction)));
            var p = PointAt(t);
            return new IntersectionResult(p, t, p.DistanceTo(point));
        }

        public override Curve CreateTransformed(Transform tr) => new Line(tr.OfPoint(_p0), tr.OfPoint(_p1));
        public override Curve CreateReversed() => new Line(_p1, _p0);
    }

    /// <summary>Circular arc: Center + Radius*(cos t XDirection + sin t YDirection), t in [start, end].</summary>
    public partial class Arc : Curve
    {
        private XYZ _center, _x, _y;
        private double _radius, _start, _end;

        internal Arc(XYZ center, double radius, double start, double end, XYZ x, XYZ y)
        {
            _center = center; _radius = radius; _start = start; _end = end; _x = x; _y = y;
        }

        public XYZ Center => _center;
        public double Radius => _radius;
        public XYZ XDirection => _x;
        public XYZ YDirection => _y;
        public XYZ Normal => _x.CrossProduct(_y).Normalize();
        public override double Length => _radius * (_end - _start);
        internal override double StartParam => _start;
        internal override double EndParam => _end;
        internal override int Segments => Math.Max(2, (int)Math.Ceiling((_end - _start) / (2 * Math.PI) * 24 - 1e-9));
        internal override XYZ PointAt(double t) => _center + (_x * Math.Cos(t) + _y * Math.Sin(t)) * _radius;
        internal override XYZ Tangent(double t) => (_x * -Math.Sin(t) + _y * Math.Cos(t)) * _radius;

        private static Arc Checked(XYZ center, double radius, double start, double end, XYZ x, XYZ y)
        {
            if (!(radius > 0)) throw new ArgumentsInconsistentException("The radius must be positive.");
            CheckSweep(start, end);
            CheckLength(radius * (end - start));
            return new Arc(center, radius, start, end, x, y);
        }

        /// <summary>Arc in the plane of xAxis and yAxis (made orthonormal, xAxis kept).</summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            var (x, y) = Axes(xAxis, yAxis);
            return Checked(center, radius, startAngle, endAngle, x, y);
        }

        /// <summary>Arc from end0 through pointOnArc to end1; it runs counter-clockwise about its Normal.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = end0; var ab = pointOnArc - a; var ac = end1 - a;
            var n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-12 * Math.Max(1, ab.GetLength() * ac.GetLength()))
                throw new ArgumentsInconsistentException("The points are collinear.");
            // Circumcentre of the triangle.
            var center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            var x = (a - center).Normalize();
            var y = n.Normalize().CrossProduct(x);
            var v = end1 - center;
            var end = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
            if (end <= 0) end += 2 * Math.PI;
            return Checked(center, center.DistanceTo(a), 0, end, x, y);
        }

        public override IntersectionResult Project(XYZ point)
        {
            var d = point - _center;
            var ang = Math.Atan2(d.DotProduct(_y), d.DotProduct(_x));
            while (ang < _start) ang += 2 * Math.PI;
            while (ang >= _start + 2 * Math.PI) ang -= 2 * Math.PI;
            double best = _start, bd = PointAt(_start).DistanceTo(point);
            foreach (var t in new[] { _end, ang })
            {
                if (t > _end + 1e-12) continue;
                var dd = PointAt(t).DistanceTo(point);
                if (dd < bd) { bd = dd; best = t; }
            }
            return new IntersectionResult(PointAt(best), best, bd);
        }

        public override Curve CreateTransformed(Transform tr)
        {
            var x = tr.OfVector(_x); var y = tr.OfVector(_y);
            return new Arc(tr.OfPoint(_center), _radius * x.GetLength(), _start, _end, x.Normalize(), y.Normalize());
        }

        // Same circle traversed backwards: negate YDirection and the parameters.
        public override Curve CreateReversed() => new Arc(_center, _radius, -_end, -_start, _x, -_y);
    }

    /// <summary>Elliptical arc: Center + RadiusX cos t XDirection + RadiusY sin t YDirection.</summary>
    public partial class Ellipse : Curve
    {
        private XYZ _center, _x, _y;
        private double _rx, _ry, _start, _end;

        internal Ellipse(XYZ center, double rx, double ry, XYZ x, XYZ y, double start, double end)
        {
            _center = center; _rx = rx; _ry = ry; _x = x; _y = y; _start = start; _end = end;
        }

        public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter)
        {
            if (!(xRadius > 0) || !(yRadius > 0)) throw new ArgumentsInconsistentException("The radii must be positive.");
            CheckSweep(startParameter, endParameter);
            var (x, y) = Axes(xAxis, yAxis);
            var e = new Ellipse(center, xRadius, yRadius, x, y, startParameter, endParameter);
            CheckLength(e.Length);
            return e;
        }

        public XYZ Center => _center;
        public double RadiusX => _rx;
        public double RadiusY => _ry;
        public XYZ XDirection => _x;
        public XYZ YDirection => _y;
        public XYZ Normal => _x.CrossProduct(_y).Normalize();
        internal override double StartParam => _start;
        internal override double EndParam => _end;
        internal override int Segments => Math.Max(2, (int)Math.Ceiling((_end - _start) / (2 * Math.PI) * 24 - 1e-9));
        internal override XYZ PointAt(double t) => _center + _x * (_rx * Math.Cos(t)) + _y * (_ry * Math.Sin(t));
        internal override XYZ Tangent(double t) => _x * (-_rx * Math.Sin(t)) + _y * (_ry * Math.Cos(t));

        // Composite Simpson rule on the speed |dP/dt|.
        public override double Length
        {
            get
            {
                const int n = 512;
                double h = (_end - _start) / n, s = 0;
                for (int i = 0; i <= n; i++) s += (i == 0 || i == n ? 1 : i % 2 == 1 ? 4 : 2) * Tangent(_start + h * i).GetLength();
                return s * h / 3;
            }
        }

        public override Curve CreateTransformed(Transform tr)
        {
            var x = tr.OfVector(_x); var y = tr.OfVector(_y);
            return new Ellipse(tr.OfPoint(_center), _rx * x.GetLength(), _ry * y.GetLength(), x.Normalize(), y.Normalize(), _start, _end);
        }

        public override Curve CreateReversed() => new Ellipse(_center, _rx, _ry, _x, -_y, -_end, -_start);
    }

    /// <summary>The API's array classes: items in order, with Size, Append and get_Item.</summary>
    public abstract class ItemArray<T> : IEnumerable<T>
    {
        private List<T> _items = new List<T>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(T item) => _items.Add(item);
        public T get_Item(int index) => _items[index];
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CurveArray : ItemArray<Curve> { }

    public partial class CurveArrArray : ItemArray<CurveArray> { }
}
