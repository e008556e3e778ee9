// Stand-in for the Revit API (not Revit's code): units, colours, project information, and the
// hooks where a new project or family document gets its template content.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        internal string Key;
        public ForgeTypeId(string typeId) { Key = typeId; }
        public string TypeId => Key;
        public bool Equals(ForgeTypeId o) => o is not null && o.Key == Key;
        public override bool Equals(object o) => o is ForgeTypeId f && Equals(f);
        public override int GetHashCode() => Key?.GetHashCode() ?? 0;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters");
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle");
        public static partial class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("autodesk.parameter.group:materials");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints");
    }

    public static partial class UnitUtils
    {
        private static double FeetPer(ForgeTypeId u)
        {
            if (u == UnitTypeId.Feet) return 1;
            if (u == UnitTypeId.Inches) return 1.0 / 12;
            if (u == UnitTypeId.Millimeters) return 1 / 304.8;
            if (u == UnitTypeId.Centimeters) return 1 / 30.48;
            if (u == UnitTypeId.Meters) return 1 / 0.3048;
            // This stub converts only the five length units above and throws for any other unit,
            // such as an angle or area unit, which Revit's UnitUtils converts (degrees to radians,
            // for example).
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{u?.TypeId} is not a length unit.");
        }
        public static double Convert(double value, ForgeTypeId from, ForgeTypeId to) => value * FeetPer(from) / FeetPer(to);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value * FeetPer(unit);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value / FeetPer(unit);
    }

    public partial class Color
    {
        private byte _r, _g, _b; private bool _valid;
        public Color(byte red, byte green, byte blue) { _r = red; _g = green; _b = blue; _valid = true; }
        public static Color InvalidColorValue => new Color(0, 0, 0) { _valid = false };
        public byte Red => _r;
        public byte Green => _g;
        public byte Blue => _b;
        public bool IsValid => _valid;
    }

    public partial class ProjectInfo : Element
    {
        public override string Name
        {
            get => LookupParameter("Project Name").AsString();
            set => LookupParameter("Project Name").Set(value);
        }
        public string Number { get => LookupParameter("Project Number").AsString(); set => LookupParameter("Project Number").Set(value); }
        public string ClientName { get => LookupParameter("Client Name").AsString(); set => LookupParameter("Client Name").Set(value); }
        public string Address { get => LookupParameter("Project Address").AsString(); set => LookupParameter("Project Address").Set(value); }
        public string Author { get => LookupParameter("Author").AsString(); set => LookupParameter("Author").Set(value); }

        internal static ProjectInfo Make()
        {
            var pi = new ProjectInfo { CategoryIdValue = (long)BuiltInCategory.OST_ProjectInformation, ElementName = "Project Information" };
            foreach (var n in new[] { "Project Name", "Project Number", "Client Name", "Project Address", "Author" })
                pi.AddParam(n, StorageType.String, "");
            return pi;
        }
    }

    public partial class Document
    {
        public ProjectInfo ProjectInformation => FamilyDoc ? null : System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<ProjectInfo>(Elements));
    }

    /// <summary>What a new project holds: each part of the stand-in adds its own share.</summary>
    internal static partial class ProjectTemplate
    {
        internal static void Fill(Document doc)
        {
            doc.AddElement(ProjectInfo.Make());
            AddModelContent(doc);
            AddViewContent(doc);
            AddFamilyContent(doc);
        }
        static partial void AddModelContent(Document doc);
        static partial void AddViewContent(Document doc);
        static partial void AddFamilyContent(Document doc);
    }

    /// <summary>What a new family document holds, by template name.</summary>
    internal static partial class FamilyTemplate
    {
        internal static void Fill(Document doc, string templateName) => FillFamily(doc, templateName);
        static partial void FillFamily(Document doc, string templateName);
    }
}
