// Stand-in for the Revit API (not Revit's code): what a new project holds as the metric template
// lays it out (levels, types, views, line styles, loaded door/window/tag/title block families),
// and what a new family document holds for each family template name.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    internal static partial class ProjectTemplate
    {
        private const double Mm = 1 / 304.8;

        static partial void AddModelContent(Document doc)
        {
            doc.AddLevel("Level 1", 0);
            doc.AddLevel("Level 2", 4000 * Mm);
            var wall = Host(doc, new WallType { FamilyName = "Basic Wall" }, "Generic - 200mm", 200, BuiltInCategory.OST_Walls);
            doc.AddElement(new WallType { ElementName = "Curtain Wall", FamilyName = "Curtain Wall", WKind = WallKind.Curtain }, BuiltInCategory.OST_Walls);
            var floor = Host(doc, new FloorType { FamilyName = "Floor" }, "Generic 150mm", 150, BuiltInCategory.OST_Floors);
            Host(doc, new FloorType { FamilyName = "Foundation Slab", Foundation = true }, "300mm Foundation Slab", 300, BuiltInCategory.OST_Floors);
            var roof = Host(doc, new RoofType { FamilyName = "Basic Roof" }, "Generic - 400mm", 400, BuiltInCategory.OST_Roofs);
            var ceiling = Host(doc, new CeilingType { FamilyName = "Compound Ceiling" }, "Generic", 20, BuiltInCategory.OST_Ceilings);
            var stairs = doc.AddElement(new StairsType { ElementName = "190mm max riser 250mm going", FamilyName = "Assembled Stair" }, BuiltInCategory.OST_Stairs);
            var railing = doc.AddElement(new RailingType { ElementName = "900mm", FamilyName = "Railing" }, BuiltInCategory.OST_StairsRailing);
            doc.SetDefaultType(ElementTypeGroup.WallType, wall.Id);
            doc.SetDefaultType(ElementTypeGroup.FloorType, floor.Id);
            doc.SetDefaultType(ElementTypeGroup.RoofType, roof.Id);
            doc.SetDefaultType(ElementTypeGroup.CeilingType, ceiling.Id);
            doc.SetDefaultType(ElementTypeGroup.StairsType, stairs.Id);
            doc.SetDefaultType(ElementTypeGroup.RailingType, railing.Id);
            doc.AddElement(AppearanceAssetElement.Generic("Generic"));
            var lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
            foreach (var name in new[] { "Thin Lines", "Medium Lines", "Wide Lines", "Hidden Lines", "Center", "<Invisible lines>" })
                doc.Settings.Categories.NewSubcategory(lines, name);
        }

        private static T Host<T>(Document doc, T type, string name, double mm, BuiltInCategory bic) where T : HostObjAttributes
        {
            type.ElementName = name;
            type.Structure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, mm * Mm, ElementId.InvalidElementId);
            return doc.AddElement(type, bic);
        }

        static partial void AddViewContent(Document doc)
        {
            var types = new Dictionary<ViewFamily, ViewFamilyType>();
            foreach (var (family, name) in new[]
            {
                (ViewFamily.FloorPlan, "Floor Plan"), (ViewFamily.CeilingPlan, "Ceiling Plan"), (ViewFamily.StructuralPlan, "Structural Plan"),
                (ViewFamily.Elevation, "Elevation"), (ViewFamily.Section, "Building Section"), (ViewFamily.Drafting, "Drafting View"),
                (ViewFamily.ThreeDimensional, "3D View"), (ViewFamily.Sheet, "Sheet"),
            })
                types[family] = doc.AddElement(new ViewFamilyType { ElementName = name, Family = family });
            foreach (var level in doc.Elements.OfType<Level>().ToList())
                ViewPlan.Create(doc, types[ViewFamily.FloorPlan].Id, level.Id);

            doc.SetDefaultType(ElementTypeGroup.TextNoteType, TextType(doc, "2.5mm Arial").Id);
            var black = SolidBlack(doc);
            var hatch = new FillPattern("Diagonal crosshatch", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView);
            hatch.SetFillGrids(new List<FillGrid> { new FillGrid { Angle = Math.PI / 4, Offset = 3 * Mm }, new FillGrid { Angle = -Math.PI / 4, Offset = 3 * Mm } });
            var hatchElement = FillPatternElement.Create(doc, hatch);
            doc.AddElement(new FilledRegionType { ElementName = "Diagonal Crosshatch", Fg = hatchElement.IdValue }, BuiltInCategory.OST_DetailComponents);
            doc.SetDefaultType(ElementTypeGroup.FilledRegionType, black.Id);
            var viewport = doc.AddElement(new ElementType { ElementName = "Title w Line" }, BuiltInCategory.OST_Viewports);
            viewport.AddParam(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, StorageType.Integer, 1);
        }

        /// <summary>The solid fill pattern and the "Solid Black" filled region type drawn with it.</summary>
        internal static FilledRegionType SolidBlack(Document doc)
        {
            var solid = FillPatternElement.Create(doc, FillPattern.CreateSolid("<Solid fill>"));
            return doc.AddElement(new FilledRegionType { ElementName = "Solid Black", Fg = solid.IdValue }, BuiltInCategory.OST_DetailComponents);
        }

        internal static TextNoteType TextType(Document doc, string name)
        {
            var t = doc.AddElement(new TextNoteType { ElementName = name, FamilyName = "Text" }, BuiltInCategory.OST_TextNotes);
            t.AddParam(BuiltInParameter.TEXT_SIZE, StorageType.Double, 2.5 * Mm);
            t.AddParam(BuiltInParameter.TEXT_FONT, StorageType.String, "Arial");
            t.AddParam(BuiltInParameter.TEXT_STYLE_BOLD, StorageType.Integer, 0);
            t.AddParam(BuiltInParameter.TEXT_BACKGROUND, StorageType.Integer, 0);
            t.AddParam(BuiltInParameter.LINE_PEN, StorageType.Integer, 1);
            return t;
        }

        static partial void AddFamilyContent(Document doc)
        {
            var door = Loaded(doc, "Single-Flush", "0915 x 2134mm", BuiltInCategory.OST_Doors);
            door.AddParam(BuiltInParameter.FAMILY_WIDTH_PARAM, StorageType.Double, 915 * Mm);
            door.AddParam(BuiltInParameter.FAMILY_HEIGHT_PARAM, StorageType.Double, 2134 * Mm);
            var window = Loaded(doc, "Fixed", "0915 x 1220mm", BuiltInCategory.OST_Windows);
            window.AddParam(BuiltInParameter.FAMILY_WIDTH_PARAM, StorageType.Double, 915 * Mm);
            window.AddParam(BuiltInParameter.FAMILY_HEIGHT_PARAM, StorageType.Double, 1220 * Mm);
            Loaded(doc, "Door Tag", "Door Tag", BuiltInCategory.OST_DoorTags);
            Loaded(doc, "Window Tag", "Window Tag", BuiltInCategory.OST_WindowTags);
            Loaded(doc, "Room Tag", "Room Tag", BuiltInCategory.OST_RoomTags);
            var a1 = Loaded(doc, "A1 metric", "A1", BuiltInCategory.OST_TitleBlocks).Family;
            a1.LinesMin = XYZ.Zero;
            a1.LinesMax = new XYZ(841 * Mm, 594 * Mm, 0);
        }

        private static FamilySymbol Loaded(Document doc, string family, string type, BuiltInCategory bic)
        {
            var f = doc.AddElement(new Family { ElementName = family, FamilyCategoryId = (long)bic }, bic);
            return doc.AddElement(new FamilySymbol { ElementName = type, FamilyName = family, FamilyIdValue = f.IdValue }, bic);
        }
    }

    internal static partial class FamilyTemplate
    {
        private const double Mm = 1 / 304.8;

        /// <summary>
        /// The category comes from the template name; model templates get their reference level(s),
        /// the centre planes and the plan and elevation views, title blocks a sheet view.
        /// </summary>
        static partial void FillFamily(Document doc, string templateName)
        {
            var name = templateName.ToLowerInvariant();
            var bic = name.Contains("structural column") ? BuiltInCategory.OST_StructuralColumns
                    : name.Contains("structural framing") ? BuiltInCategory.OST_StructuralFraming
                    : name.Contains("plumbing fixture") ? BuiltInCategory.OST_PlumbingFixtures
                    : name.EndsWith(" metric") ? BuiltInCategory.OST_TitleBlocks
                    : BuiltInCategory.OST_GenericModel;
            var owner = doc.AddElement(new Family { ElementName = templateName, FamilyCategoryId = (long)bic }, bic);
            doc.Family = new FamilyData { OwnerFamilyId = owner.IdValue, CategoryId = (long)bic };
            if (bic == BuiltInCategory.OST_TitleBlocks)
            {
                doc.AddElement(new ViewDrafting { Kind = ViewType.DrawingSheet, ElementName = "Sheet" }, BuiltInCategory.OST_Views);
                ProjectTemplate.TextType(doc, "2.5mm Arial");
                ProjectTemplate.SolidBlack(doc);
                return;
            }

            var level = doc.AddLevel(bic == BuiltInCategory.OST_StructuralColumns ? "Lower Ref. Level" : "Ref. Level", 0);
            if (bic == BuiltInCategory.OST_StructuralColumns) doc.AddLevel("Upper Ref. Level", 10);
            Plane(doc, "Center (Left/Right)", XYZ.BasisX, 0);
            Plane(doc, "Center (Front/Back)", XYZ.BasisY, 0);
            if (bic == BuiltInCategory.OST_StructuralFraming)
            {
                Plane(doc, "Member Left", XYZ.BasisX, 0);
                Plane(doc, "Member Right", XYZ.BasisX, 10);
            }
            else
            {
                Plane(doc, "Left", XYZ.BasisX, -300 * Mm);
                Plane(doc, "Right", XYZ.BasisX, 300 * Mm);
                Plane(doc, "Front", XYZ.BasisY, -300 * Mm);
                Plane(doc, "Back", XYZ.BasisY, 300 * Mm);
            }
            doc.AddElement(new ViewPlan { Kind = ViewType.FloorPlan, ElementName = level.Name, LevelIdValue = level.IdValue, Org = XYZ.Zero }, BuiltInCategory.OST_Views);
            foreach (var (view, dir) in new[] { ("Front", -XYZ.BasisY), ("Back", XYZ.BasisY), ("Left", -XYZ.BasisX), ("Right", XYZ.BasisX) })
                doc.AddElement(new ViewSection { Kind = ViewType.Elevation, ElementName = view, Dir = dir }, BuiltInCategory.OST_Views);
            if (bic == BuiltInCategory.OST_StructuralColumns || bic == BuiltInCategory.OST_StructuralFraming)
                doc.Family.Params.Add(new FamilyParameter
                {
                    Name = "Structural Material", BuiltIn = (long)BuiltInParameter.STRUCTURAL_MATERIAL_PARAM,
                    Storage = StorageType.ElementId, Spec = SpecTypeId.Reference.Material.TypeId,
                });
            ProjectTemplate.TextType(doc, "2.5mm Arial");
        }

        /// <summary>A reference plane through offset × normal, its line drawn in plan.</summary>
        private static void Plane(Document doc, string name, XYZ normal, double offset)
        {
            var along = XYZ.BasisZ.CrossProduct(normal);
            var origin = normal * offset;
            doc.AddElement(new ReferencePlane { ElementName = name, Bubble = origin - along * 5, Free = origin + along * 5, Cut = XYZ.BasisZ });
        }
    }
}
