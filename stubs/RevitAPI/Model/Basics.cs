// Stand-in for the Revit API (not Revit's code): levels, grids, materials, host types with their
// compound structures, and the small utilities (rotation, joins) the add-in calls on elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        internal double Elev;
        public double Elevation
        {
            get => Elev;
            set { Doc?.RequireTransaction(); Elev = value; Put(BuiltInParameter.LEVEL_ELEV, value); }
        }
        public double ProjectElevation => Elev;
        internal override bool NameMustBeUnique => true;
        public Reference GetPlaneReference() => new Reference(Id, "plane", 0);

        public static Level Create(Document document, double elevation)
        {
            int n = 1;
            while (document.Elements.OfType<Level>().Any(l => l.ElementName == "Level " + n)) n++;
            return document.AddLevel("Level " + n, elevation);
        }
    }

    public partial class Document
    {
        internal Level AddLevel(string name, double elevation)
        {
            var l = new Level { ElementName = name, Elev = elevation };
            l.AddParam(BuiltInParameter.LEVEL_ELEV, StorageType.Double, elevation);
            return AddElement(l, BuiltInCategory.OST_Levels);
        }
    }

    public partial class Grid : Element
    {
        internal Curve C;
        public Curve Curve => C;
        public bool IsCurved => !(C is Line);
        internal override bool NameMustBeUnique => true;

        public static Grid Create(Document document, Line line) => Add(document, line);
        public static Grid Create(Document document, Arc arc) => Add(document, arc);

        /// <summary>A grid on the curve, named by the first free number.</summary>
        private static Grid Add(Document document, Curve curve)
        {
            int n = 1;
            while (document.Elements.OfType<Grid>().Any(g => g.ElementName == n.ToString())) n++;
            return document.AddElement(new Grid { C = curve, ElementName = n.ToString() }, BuiltInCategory.OST_Grids);
        }
    }

    public partial class Material : Element
    {
        internal byte R = 128, G = 128, B = 128;
        internal int Transp;
        internal string Class = "";
        internal long AssetId = -1;
        internal override bool NameMustBeUnique => true;

        public Color Color
        {
            get => new Color(R, G, B);
            set { Doc?.RequireTransaction(); R = value.Red; G = value.Green; B = value.Blue; }
        }
        public int Transparency
        {
            get => Transp;
            set
            {
                Doc?.RequireTransaction();
                if (value < 0 || value > 100) throw new Autodesk.Revit.Exceptions.ArgumentException("Transparency must be 0 to 100.");
                Transp = value;
            }
        }
        public string MaterialClass { get => Class; set { Doc?.RequireTransaction(); Class = value ?? ""; } }
        public ElementId AppearanceAssetId
        {
            get => new ElementId(AssetId);
            set { Doc?.RequireTransaction(); AssetId = value?.Value ?? -1; }
        }

        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.ElementName == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
            return document.AddElement(new Material { ElementName = name }, BuiltInCategory.OST_Materials).Id;
        }
    }

    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }
    public enum ShellLayerType { Exterior = 0, Interior = 1 }
    public enum CompoundStructureError { InvalidLayerWidth = 1, CoreTooThin = 2, MembraneTooThick = 3, InvalidShellLayers = 4, InvalidMaterialIndex = 5 }
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public partial class CompoundStructureLayer
    {
        internal double W; internal MaterialFunctionAssignment Fn; internal long Mat = -1;
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        { W = width; Fn = function; Mat = materialId?.Value ?? -1; }
        public double Width { get => W; set => W = value; }
        public MaterialFunctionAssignment Function { get => Fn; set => Fn = value; }
        public ElementId MaterialId { get => new ElementId(Mat); set => Mat = value?.Value ?? -1; }
    }

    /// <summary>Layers from exterior to interior, with the shell layer counts on each side of the core.</summary>
    public partial class CompoundStructure
    {
        internal List<CompoundStructureLayer> Layers = new List<CompoundStructureLayer>();
        internal int ExteriorShell, InteriorShell;
        internal int StructIndex = -1;

        public static double GetMinimumLayerThickness() => 1.0 / 304.8 / 256 * 4; // 1/64 mm
        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment fn, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs.Layers.Add(new CompoundStructureLayer(width, fn, materialId));
            cs.StructIndex = fn == MaterialFunctionAssignment.Structure ? 0 : -1;
            return cs;
        }

        public IList<CompoundStructureLayer> GetLayers() => Layers.Select(l => new CompoundStructureLayer(l.W, l.Fn, new ElementId(l.Mat))).ToList();
        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            Layers = layers.Select(l => new CompoundStructureLayer(l.W, l.Fn, new ElementId(l.Mat))).ToList();
            ExteriorShell = InteriorShell = 0;
            if (StructIndex >= Layers.Count) StructIndex = -1;
        }
        public int LayerCount => Layers.Count;
        public double GetWidth() => Layers.Sum(l => l.W);
        public double GetLayerWidth(int index) => Layers[index].W;
        public ElementId GetMaterialId(int index) => new ElementId(Layers[index].Mat);
        public int GetNumberOfShellLayers(ShellLayerType t) => t == ShellLayerType.Exterior ? ExteriorShell : InteriorShell;
        public void SetNumberOfShellLayers(ShellLayerType t, int count)
        {
            if (count < 0 || count > Layers.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("The shell layer count is out of range.");
            if (t == ShellLayerType.Exterior) ExteriorShell = count; else InteriorShell = count;
        }
        public int StructuralMaterialIndex
        {
            get => StructIndex;
            set
            {
                if (value < -1 || value >= Layers.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("The layer index is out of range.");
                StructIndex = value;
            }
        }

        /// <summary>
        /// This stub checks only each layer's width, the sum of the shell counts and a membrane
        /// chosen as the structural layer. It never reports CoreTooThin and always leaves
        /// twoLayerErrorsMap empty, whereas Revit's check covers more rules, such as the core's
        /// thickness.
        /// </summary>
        public bool IsValid(Document doc, out IDictionary<int, CompoundStructureError> errMap, out IDictionary<int, int> twoLayerErrorsMap)
        {
            errMap = new Dictionary<int, CompoundStructureError>();
            twoLayerErrorsMap = new Dictionary<int, int>();
            for (int i = 0; i < Layers.Count; i++)
            {
                var l = Layers[i];
                if (l.Fn == MaterialFunctionAssignment.Membrane ? l.W > 1e-9 : l.W < GetMinimumLayerThickness() - 1e-12)
                    errMap[i] = l.Fn == MaterialFunctionAssignment.Membrane ? CompoundStructureError.MembraneTooThick : CompoundStructureError.InvalidLayerWidth;
            }
            if (ExteriorShell + InteriorShell >= Layers.Count && Layers.Count > 0) errMap[0] = CompoundStructureError.InvalidShellLayers;
            if (StructIndex >= 0 && Layers[StructIndex].Fn == MaterialFunctionAssignment.Membrane) errMap[StructIndex] = CompoundStructureError.InvalidMaterialIndex;
            return errMap.Count == 0;
        }

        internal CompoundStructure Copy() => ModelSerializer.Clone(this);
    }

    public partial class HostObjAttributes : ElementType
    {
        internal CompoundStructure Structure;
        public CompoundStructure GetCompoundStructure() => Structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure)
        {
            Doc?.RequireTransaction();
            Structure = structure?.Copy();
            OnParameterChanged("Structure");
        }
        internal double Thickness => Structure?.GetWidth() ?? 0;
    }

    public partial class WallType : HostObjAttributes
    {
        internal WallKind WKind = WallKind.Basic;
        public WallKind Kind => WKind;
        public double Width => Thickness;
    }

    public partial class FloorType : HostObjAttributes
    {
        internal bool Foundation;
        public bool IsFoundationSlab => Foundation;
    }

    public partial class RoofType : HostObjAttributes { }
    public partial class CeilingType : HostObjAttributes { }

    public static partial class ElementTransformUtils
    {
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            document.RequireTransaction();
            var e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            switch (e.Location)
            {
                case LocationPoint lp: lp.Rotate(axis, angle); break;
                case LocationCurve lc:
                    lc.Curve = lc.Curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)));
                    break;
                default: throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element cannot be rotated.");
            }
        }
    }

    /// <summary>The stand-in joins no geometry, so no element has joined elements.</summary>
    public static partial class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>();
    }

    /// <summary>Solid helpers shared by the stand-in's elements.</summary>
    internal static class Shapes
    {
        /// <summary>Plan area: the first loop less the others (holes).</summary>
        internal static double LoopsArea(IList<CurveLoop> loops) =>
            loops.Select((l, i) => Math.Abs(Geo.AreaVector(l.Polygon()).Z) * (i == 0 ? 1 : -1)).Sum();

        internal static Solid Prism(IList<XYZ> outline, double bottomZ, double height)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < outline.Count; i++)
            {
                var a = new XYZ(outline[i].X, outline[i].Y, bottomZ);
                var b = new XYZ(outline[(i + 1) % outline.Count].X, outline[(i + 1) % outline.Count].Y, bottomZ);
                loop.Append(Line.CreateBound(a, b));
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, height);
        }

        /// <summary>Loops moved to the height z, extruded by the (signed) depth.</summary>
        internal static Solid Slab(IList<CurveLoop> loops, double z, double depth)
        {
            var moved = loops.Select(l =>
            {
                var first = l.First().GetEndPoint(0);
                return CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(new XYZ(0, 0, z - first.Z)));
            }).ToList();
            return GeometryCreationUtilities.CreateExtrusionGeometry(moved, depth >= 0 ? XYZ.BasisZ : -XYZ.BasisZ, Math.Abs(depth));
        }

        /// <summary>Box along a segment (in plan), with its half width each side and the given Z range.</summary>
        internal static Solid Band(XYZ a, XYZ b, double halfWidth, double z0, double z1)
        {
            var d = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
            var n = new XYZ(-d.Y, d.X, 0) * halfWidth;
            var pa = new XYZ(a.X, a.Y, 0); var pb = new XYZ(b.X, b.Y, 0);
            return Prism(new[] { pa - n, pb - n, pb + n, pa + n }, z0, z1 - z0);
        }
    }
}
