// Stand-in for the Revit API (not Revit's code): points and vectors (XYZ, UV) and shared tolerances.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        private readonly double _x, _y, _z;

        public XYZ() { }
        public XYZ(double x, double y, double z) { _x = x; _y = y; _z = z; }

        public double X => _x;
        public double Y => _y;
        public double Z => _z;

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ o) => new XYZ(_x + o._x, _y + o._y, _z + o._z);
        public XYZ Subtract(XYZ o) => new XYZ(_x - o._x, _y - o._y, _z - o._z);
        public XYZ Multiply(double s) => new XYZ(_x * s, _y * s, _z * s);
        public XYZ Divide(double s) => new XYZ(_x / s, _y / s, _z / s);
        public XYZ Negate() => new XYZ(-_x, -_y, -_z);
        public double DotProduct(XYZ o) => _x * o._x + _y * o._y + _z * o._z;
        public XYZ CrossProduct(XYZ o) => new XYZ(_y * o._z - _z * o._y, _z * o._x - _x * o._z, _x * o._y - _y * o._x);
        public double GetLength() => Math.Sqrt(_x * _x + _y * _y + _z * _z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public bool IsZeroLength() => GetLength() <= 1e-9;

        public XYZ Normalize()
        {
            var l = GetLength();
            return l < 1e-300 ? new XYZ(0, 0, 0) : new XYZ(_x / l, _y / l, _z / l);
        }

        /// <summary>Angle between the two vectors, 0..π.</summary>
        public double AngleTo(XYZ o) => Math.Atan2(CrossProduct(o).GetLength(), DotProduct(o));

        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => o is not null && DistanceTo(o) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double s) => a.Multiply(s);
        public static XYZ operator *(double s, XYZ a) => a.Multiply(s);
        public static XYZ operator /(XYZ a, double s) => a.Divide(s);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", _x, _y, _z);
    }

    public partial class UV
    {
        private readonly double _u, _v;
        public UV() { }
        public UV(double u, double v) { _u = u; _v = v; }
        public double U => _u;
        public double V => _v;
        public static UV Zero => new UV(0, 0);
        public UV Add(UV o) => new UV(_u + o._u, _v + o._v);
        public UV Subtract(UV o) => new UV(_u - o._u, _v - o._v);
        public double CrossProduct(UV o) => _u * o._v - _v * o._u;
        public double GetLength() => Math.Sqrt(_u * _u + _v * _v);
        public double DistanceTo(UV o) => Subtract(o).GetLength();
        public bool IsAlmostEqualTo(UV o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(UV o, double tolerance) => o is not null && DistanceTo(o) <= tolerance;
        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", _u, _v);
    }

    /// <summary>Shared geometry helpers (internal).</summary>
    internal static class Geo
    {
        public const double ShortCurveTolerance = 0.00256026; // ft, as Application.ShortCurveTolerance
        public const double JoinTolerance = 1e-6;

        /// <summary>Newell area vector of a closed polygon: its length is the area, its direction the normal.</summary>
        public static XYZ AreaVector(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x / 2, y / 2, z / 2);
        }

        /// <summary>A unit vector perpendicular to n.</summary>
        public static XYZ AnyPerp(XYZ n)
        {
            n = n.Normalize();
            if (Math.Abs(n.Z) > 0.999999) return new XYZ(1, 0, 0);
            return XYZ.BasisZ.CrossProduct(n).Normalize();
        }
    }

    /// <summary>Merges points closer than a tolerance into one canonical point (local use only).</summary>
    internal sealed class PointWelder
    {
        private readonly double _tol;
        private readonly Dictionary<(long, long, long), List<int>> _cells = new();
        public readonly List<XYZ> Points = new();
        public PointWelder(double tol) { _tol = tol; }

        private (long, long, long) Cell(XYZ p) => ((long)Math.Floor(p.X / (_tol * 4)), (long)Math.Floor(p.Y / (_tol * 4)), (long)Math.Floor(p.Z / (_tol * 4)));

        public int Index(XYZ p)
        {
            var c = Cell(p);
            for (long i = -1; i <= 1; i++)
                for (long j = -1; j <= 1; j++)
                    for (long k = -1; k <= 1; k++)
                        if (_cells.TryGetValue((c.Item1 + i, c.Item2 + j, c.Item3 + k), out var list))
                            foreach (var idx in list)
                                if (Points[idx].DistanceTo(p) <= _tol) return idx;
            if (!_cells.TryGetValue(c, out var l2)) _cells[c] = l2 = new List<int>();
            l2.Add(Points.Count);
            Points.Add(p);
            return Points.Count - 1;
        }
    }
}
