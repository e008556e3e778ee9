// Stand-in for the Revit API (not Revit's code): views (plans, sections, drafting, 3D, sheets),
// viewports, and the 2D items drawn in views: text notes, filled regions with fill patterns,
// dimensions, and tags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid = 0, ThreeDimensional = 102, FloorPlan = 109, CeilingPlan = 110, Elevation = 111, Section = 112, Drafting = 108, Sheet = 113, StructuralPlan = 116, Legend = 117 }
    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, EngineeringPlan = 115, Section = 117, Detail = 118 }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamily Family;
        public ViewFamily ViewFamily => Family;
    }

    public partial class View : Element
    {
        internal ViewType Kind;
        internal int ViewScale = 100;
        internal bool Template;
        internal XYZ Dir = XYZ.BasisZ, Org = XYZ.Zero;
        internal BoundingBoxXYZ Crop = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        internal bool CropActive, CropVisible = true;
        internal ViewDetailLevel Detail = ViewDetailLevel.Coarse;
        internal DisplayStyle Style = DisplayStyle.HLR;
        internal override bool NameMustBeUnique => !(this is ViewSheet);

        public ViewType ViewType => Kind;
        public bool IsTemplate => Template;
        public XYZ ViewDirection => Dir;
        public XYZ Origin => Org;
        public int Scale
        {
            get => ViewScale;
            set
            {
                Doc.RequireTransaction();
                if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentException("The scale must be 1 to 24000.");
                ViewScale = value; Put(BuiltInParameter.VIEW_SCALE, value);
            }
        }
        public BoundingBoxXYZ CropBox
        {
            get => new BoundingBoxXYZ { Min = Crop.Min, Max = Crop.Max, Transform = new Transform(Crop.Transform) };
            set { Doc.RequireTransaction(); Crop = new BoundingBoxXYZ { Min = value.Min, Max = value.Max, Transform = new Transform(value.Transform) }; }
        }
        public bool CropBoxActive { get => CropActive; set { Doc.RequireTransaction(); CropActive = value; } }
        public bool CropBoxVisible { get => CropVisible; set { Doc.RequireTransaction(); CropVisible = value; } }
        public ViewDetailLevel DetailLevel { get => Detail; set { Doc.RequireTransaction(); Detail = value; } }
        public DisplayStyle DisplayStyle { get => Style; set { Doc.RequireTransaction(); Style = value; } }

        /// <summary>
        /// Any category the document holds counts as hideable in this stub, and SetCategoryHidden
        /// below hides it without any check. Revit answers false for categories that a view cannot
        /// hide, and it throws when asked to hide one of them.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => Category.GetCategory(Doc, categoryId) != null;
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Doc.RequireTransaction();
            HiddenCategoryIds.Remove(categoryId.Value);
            if (hide) HiddenCategoryIds.Add(categoryId.Value);
        }
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategoryIds.Contains(categoryId.Value);
        public void HideElements(ICollection<ElementId> elementIds)
        {
            Doc.RequireTransaction();
            foreach (var id in elementIds)
            {
                var e = Doc.GetElement(id);
                if (e == null || !e.CanBeHidden(this)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} cannot be hidden in this view.");
                if (!HiddenIds.Contains(id.Value)) HiddenIds.Add(id.Value);
            }
        }

        internal static T Make<T>(Document doc, ElementId viewFamilyTypeId, ViewFamily family, ViewType kind, string name) where T : View, new()
        {
            if (!(doc.GetElement(viewFamilyTypeId) is ViewFamilyType vft) || vft.ViewFamily != family)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The view family type is not a {family} type.");
            var v = new T { Kind = kind, TypeIdValue = vft.IdValue };
            int n = 0;
            var unique = name;
            while (doc.Elements.OfType<View>().Any(x => x.ElementName == unique && x.NameGroup == v.NameGroup)) unique = name + " " + ++n;
            v.ElementName = unique;
            v.AddParam(BuiltInParameter.VIEW_SCALE, StorageType.Integer, 100);
            v.AddParam(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, StorageType.Integer, 0);
            return v;
        }
    }

    public partial class PlanViewRange
    {
        internal Dictionary<int, double> Offsets = new Dictionary<int, double>();
        internal Dictionary<int, long> Levels = new Dictionary<int, long>();
        public double GetOffset(PlanViewPlane plane) => Offsets.TryGetValue((int)plane, out var v) ? v : 0;
        public void SetOffset(PlanViewPlane plane, double offset) => Offsets[(int)plane] = offset;
        public ElementId GetLevelId(PlanViewPlane plane) => new ElementId(Levels.TryGetValue((int)plane, out var v) ? v : -1);
        public void SetLevelId(PlanViewPlane plane, ElementId id) => Levels[(int)plane] = id.Value;
    }

    public partial class ViewPlan : View
    {
        internal PlanViewRange Range = new PlanViewRange();
        internal ViewDiscipline Disc = ViewDiscipline.Architectural;
        public Level GenLevel => Doc.GetElement(LevelId) as Level;
        public ViewDiscipline Discipline { get => Disc; set { Doc.RequireTransaction(); Disc = value; } }
        public PlanViewRange GetViewRange() => ModelSerializer.Clone(Range);

        /// <summary>Model elements reaching between the view depth and the top clip; those without geometry always.</summary>
        internal override bool ShowsModel(Element e)
        {
            if (!base.ShowsModel(e)) return false;
            var box = e.get_BoundingBox(null);
            double At(PlanViewPlane p) => ((Doc.GetElement(Range.GetLevelId(p)) as Level) ?? GenLevel)?.Elevation + Range.GetOffset(p) ?? Org.Z;
            return box == null || box.Max.Z >= At(PlanViewPlane.ViewDepthPlane) - 1e-6 && box.Min.Z <= At(PlanViewPlane.TopClipPlane) + 1e-6;
        }

        /// <summary>Top above cut above bottom, and the view depth not above the bottom (all against the view's level).</summary>
        public void SetViewRange(PlanViewRange range)
        {
            Doc.RequireTransaction();
            double top = range.GetOffset(PlanViewPlane.TopClipPlane), cut = range.GetOffset(PlanViewPlane.CutPlane);
            double bottom = range.GetOffset(PlanViewPlane.BottomClipPlane), depth = range.GetOffset(PlanViewPlane.ViewDepthPlane);
            if (!(top >= cut && cut >= bottom && bottom >= depth))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view range is not ordered: top ≥ cut ≥ bottom ≥ view depth.");
            Range = ModelSerializer.Clone(range);
        }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(levelId) is Level level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var family = (document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily ?? ViewFamily.Invalid;
            var kind = family == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : family == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : ViewType.FloorPlan;
            if (family != ViewFamily.CeilingPlan && family != ViewFamily.StructuralPlan) family = ViewFamily.FloorPlan;
            var v = Make<ViewPlan>(document, viewFamilyTypeId, family, kind, level.Name);
            v.LevelIdValue = level.IdValue;
            v.Disc = kind == ViewType.EngineeringPlan ? ViewDiscipline.Structural : ViewDiscipline.Architectural;
            var up = kind == ViewType.CeilingPlan;
            v.Dir = up ? -XYZ.BasisZ : XYZ.BasisZ;
            v.Org = new XYZ(0, 0, level.Elevation);
            foreach (var (p, o) in new[] { (PlanViewPlane.TopClipPlane, 7.5), (PlanViewPlane.CutPlane, 4.0), (PlanViewPlane.BottomClipPlane, 0.0), (PlanViewPlane.ViewDepthPlane, 0.0) })
            {
                v.Range.SetOffset(p, o);
                v.Range.SetLevelId(p, level.Id);
            }
            return document.AddElement(v, BuiltInCategory.OST_Views);
        }
    }

    public partial class ViewSection : View
    {
        /// <summary>The section's mark, shown in the other views.</summary>
        internal long MarkId = -1;

        /// <summary>The box's transform gives the view: X right, Y up, Z toward the viewer; the box its crop and depth.</summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            document.RequireTransaction();
            var v = Make<ViewSection>(document, viewFamilyTypeId, ViewFamily.Section, ViewType.Section, "Section 1");
            v.Crop = new BoundingBoxXYZ { Min = sectionBox.Min, Max = sectionBox.Max, Transform = new Transform(sectionBox.Transform) };
            v.CropActive = true;
            v.Dir = sectionBox.Transform.BasisZ;
            v.Org = sectionBox.Transform.Origin;
            v.AddParam(BuiltInParameter.SECTION_COARSER_SCALE_PULLDOWN_METRIC, StorageType.Integer, 100);
            document.AddElement(v, BuiltInCategory.OST_Views);
            var mark = document.AddElement(new Element { ElementName = v.ElementName, LocationData = new LocationPoint { P = sectionBox.Transform.Origin } }, BuiltInCategory.OST_Viewers);
            v.MarkId = mark.IdValue;
            return v;
        }
        /// <summary>Model elements whose box reaches into the section's depth (and its crop, when on); those without geometry always.</summary>
        internal override bool ShowsModel(Element e)
        {
            if (!base.ShowsModel(e)) return false;
            var box = e.get_BoundingBox(null);
            if (box == null) return true;
            var inv = Crop.Transform.Inverse;
            var corners = new[] { box.Min.X, box.Max.X }.SelectMany(x => new[] { box.Min.Y, box.Max.Y }.SelectMany(y => new[] { box.Min.Z, box.Max.Z }.Select(z => inv.OfPoint(new XYZ(x, y, z)))));
            var local = BoundingBoxXYZ.Around(corners);
            bool Over(double a0, double a1, double b0, double b1) => a1 >= b0 - 1e-6 && a0 <= b1 + 1e-6;
            return Over(local.Min.Z, local.Max.Z, Crop.Min.Z, Crop.Max.Z)
                && (!CropActive || Over(local.Min.X, local.Max.X, Crop.Min.X, Crop.Max.X) && Over(local.Min.Y, local.Max.Y, Crop.Min.Y, Crop.Max.Y));
        }
        internal override IEnumerable<ElementId> Dependents() => base.Dependents().Concat(MarkId >= 0 ? new[] { new ElementId(MarkId) } : new ElementId[0]);
    }

    public partial class ViewDrafting : View
    {
        internal override bool ShowsModel(Element e) => false;
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            var v = Make<ViewDrafting>(document, viewFamilyTypeId, ViewFamily.Drafting, ViewType.DraftingView, "Drafting 1");
            return document.AddElement(v, BuiltInCategory.OST_Views);
        }
    }

    public partial class ViewOrientation3D
    {
        internal XYZ Eye, Up, Forward;
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { Eye = eyePosition; Up = upDirection; Forward = forwardDirection; }
        public XYZ EyePosition => Eye;
        public XYZ UpDirection => Up;
        public XYZ ForwardDirection => Forward;
    }

    public partial class View3D : View
    {
        internal ViewOrientation3D Orient = new ViewOrientation3D(new XYZ(100, -100, 100), new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize());
        internal BoundingBoxXYZ Section;

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            var v = Make<View3D>(document, viewFamilyTypeId, ViewFamily.ThreeDimensional, ViewType.ThreeD, "{3D}");
            v.SetFrame();
            return document.AddElement(v, BuiltInCategory.OST_Views);
        }
        public ViewOrientation3D GetOrientation() => Orient;
        public void SetOrientation(ViewOrientation3D orientation)
        {
            Doc.RequireTransaction();
            if (Math.Abs(orientation.Up.DotProduct(orientation.Forward)) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("Up and forward must be perpendicular.");
            Orient = orientation;
            SetFrame();
        }
        private void SetFrame()
        {
            var f = Orient.Forward.Normalize(); var up = Orient.Up.Normalize();
            Dir = -f; Org = Orient.Eye;
            Crop.Transform = new Transform { Origin = Orient.Eye, BasisX = f.CrossProduct(up), BasisY = up, BasisZ = -f };
        }
        /// <summary>
        /// In this stub the section box is active exactly when a box has been set, and only setting
        /// null turns it off. In Revit, IsSectionBoxActive is a settable property of its own.
        /// </summary>
        public void SetSectionBox(BoundingBoxXYZ box) { Doc.RequireTransaction(); Section = box; }
        public BoundingBoxXYZ GetSectionBox() => Section;
        public bool IsSectionBoxActive => Section != null;
    }

    public partial class ViewSheet : View
    {
        internal long TitleBlockId = -1;
        internal override bool ShowsModel(Element e) => false;
        public string SheetNumber
        {
            get => LookupParameter("Sheet Number").AsString();
            set
            {
                Doc.RequireTransaction();
                if (Doc.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"Sheet number \"{value}\" is already in use.");
                LookupParameter("Sheet Number").Set(value);
            }
        }

        /// <summary>The title block's extent on the sheet (its lines), else an A1 sheet.</summary>
        public BoundingBoxUV Outline
        {
            get
            {
                var block = Doc.Elements.OfType<FamilyInstance>().FirstOrDefault(f => f.OwnerViewIdValue == IdValue && f.CategoryIdValue == (long)BuiltInCategory.OST_TitleBlocks);
                var fam = block?.Symbol?.Family;
                if (fam?.LinesMin == null) return new BoundingBoxUV(0, 0, 841 / 304.8, 594 / 304.8);
                return new BoundingBoxUV(fam.LinesMin.X, fam.LinesMin.Y, fam.LinesMax.X, fam.LinesMax.Y);
            }
        }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.RequireTransaction();
            var vft = document.Elements.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Sheet)
                      ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no sheet view family type.");
            var s = Make<ViewSheet>(document, vft.Id, ViewFamily.Sheet, ViewType.DrawingSheet, "Unnamed");
            int n = 101;
            while (document.Elements.OfType<ViewSheet>().Any(x => x.SheetNumber == "A" + n)) n++;
            s.AddParam("Sheet Number", StorageType.String, "A" + n);
            s.ViewScale = 1;
            document.AddElement(s, BuiltInCategory.OST_Sheets);
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                if (!(document.GetElement(titleBlockTypeId) is FamilySymbol tb) || tb.Family?.FamilyCategoryId != (long)BuiltInCategory.OST_TitleBlocks)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
                tb.Active = true; // a sheet puts its title block in use
                var inst = FamilyInstance.Place(document, tb, new LocationPoint { P = XYZ.Zero }, null, Structure.StructuralType.NonStructural, null);
                inst.OwnerViewIdValue = s.IdValue;
                s.TitleBlockId = inst.IdValue;
            }
            return s;
        }
    }

    public partial class Viewport : Element
    {
        internal long SheetIdValue, ViewIdValue;
        internal XYZ Center;
        public ElementId SheetId => new ElementId(SheetIdValue);
        public ElementId ViewId => new ElementId(ViewIdValue);
        public XYZ GetBoxCenter() => Center;
        public void SetBoxCenter(XYZ point) { Doc.RequireTransaction(); Center = point; }
        internal override bool DependsOn(long id) => base.DependsOn(id) || ViewIdValue == id;

        /// <summary>
        /// This stub refuses any view that is already on a sheet, and it makes no exception for
        /// legends. Revit allows one legend view to be placed on several sheets.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View v && !(v is ViewSheet) && !v.IsTemplate
            && !document.Elements.OfType<Viewport>().Any(p => p.ViewIdValue == viewId.Value);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.RequireTransaction();
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            var type = document.Elements.OfType<ElementType>().FirstOrDefault(t => t.CategoryIdValue == (long)BuiltInCategory.OST_Viewports);
            var vp = new Viewport { SheetIdValue = viewSheetId.Value, ViewIdValue = viewId.Value, Center = point, OwnerViewIdValue = viewSheetId.Value, TypeIdValue = type?.IdValue ?? -1 };
            return document.AddElement(vp, BuiltInCategory.OST_Viewports);
        }
    }

    // -------------------------------------------------------------------- text

    public enum HorizontalTextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum VerticalTextAlignment { Top = 0, Middle = 1, Bottom = 2 }
    public enum TextNoteLeaderTypes { TNLT_ARC_L = 0, TNLT_ARC_R = 1, TNLT_STRAIGHT_L = 2, TNLT_STRAIGHT_R = 3 }

    public partial class TextNoteType : ElementType { }

    public partial class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
    }

    public partial class Leader
    {
        internal XYZ EndPoint, ElbowPoint;
        internal TextNoteLeaderTypes Type;
        public XYZ End { get => EndPoint; set => EndPoint = value; }
        public XYZ Elbow { get => ElbowPoint; set => ElbowPoint = value; }
    }

    public partial class TextNote : Element
    {
        internal string Content;
        internal XYZ At;
        internal HorizontalTextAlignment HAlign;
        internal VerticalTextAlignment VAlign;
        internal double Angle;
        internal List<Leader> Leaders = new List<Leader>();

        public string Text { get => Content; set { Doc.RequireTransaction(); Content = value; } }
        public XYZ Coord => At;
        public HorizontalTextAlignment HorizontalAlignment => HAlign;
        public VerticalTextAlignment VerticalAlignment => VAlign;
        public TextNoteType TextNoteType => Doc.GetElement(GetTypeId()) as TextNoteType;
        public IList<Leader> GetLeaders() => Leaders.ToList();

        public Leader AddLeader(TextNoteLeaderTypes leaderType)
        {
            Doc.RequireTransaction();
            var l = new Leader { Type = leaderType, EndPoint = At, ElbowPoint = At };
            Leaders.Add(l);
            return l;
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            document.RequireTransaction();
            if (!(document.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The options name no text note type.");
            if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text is empty.");
            var n = new TextNote
            {
                Content = text, At = position, HAlign = options.HorizontalAlignment, VAlign = options.VerticalAlignment, Angle = options.Rotation,
                OwnerViewIdValue = viewId.Value, TypeIdValue = options.TypeId.Value,
            };
            return document.AddElement(n, BuiltInCategory.OST_TextNotes);
        }
    }

    // ------------------------------------------------------------ filled regions

    public enum FillPatternTarget { Drafting = 0, Model = 1 }
    public enum FillPatternHostOrientation { ToView = 0, ToHost = 1, AsText = 2 }

    public partial class FillGrid
    {
        internal List<double> Segs = new List<double>();
        public FillGrid() { }
        public double Angle { get; set; }
        public UV Origin { get; set; } = UV.Zero;
        public double Offset { get; set; }
        public double Shift { get; set; }
        public IList<double> GetSegments() => Segs.ToList();
        public void SetSegments(IList<double> segments)
        {
            if (segments.Count % 2 != 0 || segments.Any(s => s < 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("Segments come in dash and space pairs.");
            Segs = segments.ToList();
        }
    }

    public partial class FillPattern
    {
        internal string PatternName;
        internal FillPatternTarget PTarget;
        internal FillPatternHostOrientation Orientation;
        internal bool Solid;
        internal List<FillGrid> Grids = new List<FillGrid>();
        public FillPattern() { }
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation) { PatternName = name; PTarget = target; Orientation = orientation; }
        public string Name { get => PatternName; set => PatternName = value; }
        public FillPatternTarget Target => PTarget;
        public bool IsSolidFill => Solid;
        public int GridCount => Grids.Count;
        public IList<FillGrid> GetFillGrids() => Grids.ToList();
        public void SetFillGrids(IList<FillGrid> fillGrids)
        {
            if (fillGrids.Any(g => g.Offset <= 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("A fill grid needs a positive offset.");
            Grids = fillGrids.ToList(); Solid = false;
        }
        internal static FillPattern CreateSolid(string name) => new FillPattern(name, FillPatternTarget.Drafting, FillPatternHostOrientation.ToView) { Solid = true };
    }

    public partial class FillPatternElement : Element
    {
        internal FillPattern Pattern;
        public FillPattern GetFillPattern() => ModelSerializer.Clone(Pattern);
        public static FillPatternElement Create(Document document, FillPattern fillPattern)
        {
            document.RequireTransaction();
            if (document.Elements.OfType<FillPatternElement>().Any(p => p.Pattern.Target == fillPattern.Target && p.ElementName == fillPattern.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The fill pattern \"{fillPattern.Name}\" exists already.");
            return document.AddElement(new FillPatternElement { Pattern = ModelSerializer.Clone(fillPattern), ElementName = fillPattern.Name }, BuiltInCategory.OST_FillPatterns);
        }
    }

    public partial class FilledRegionType : ElementType
    {
        internal long Fg = -1, Bg = -1;
        internal Color FgColor = new Color(0, 0, 0), BgColor = new Color(255, 255, 255);
        internal bool Masking;
        public ElementId ForegroundPatternId { get => new ElementId(Fg); set { Doc.RequireTransaction(); Fg = Pattern(value); } }
        public ElementId BackgroundPatternId { get => new ElementId(Bg); set { Doc.RequireTransaction(); Bg = Pattern(value); } }
        public Color ForegroundPatternColor { get => FgColor; set { Doc.RequireTransaction(); FgColor = value; } }
        public Color BackgroundPatternColor { get => BgColor; set { Doc.RequireTransaction(); BgColor = value; } }
        public bool IsMasking { get => Masking; set { Doc.RequireTransaction(); Masking = value; } }
        private long Pattern(ElementId id)
        {
            if (id != ElementId.InvalidElementId && !(Doc.GetElement(id) is FillPatternElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a fill pattern.");
            return id.Value;
        }
    }

    public partial class FilledRegion : Element
    {
        internal List<CurveLoop> Loops = new List<CurveLoop>();
        public IList<CurveLoop> GetBoundaries() => Loops.ToList();

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            document.RequireTransaction();
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (!(document.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (boundaries.Count == 0 || boundaries.Any(l => l.IsOpen() || !l.HasPlane()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed planar loops.");
            var r = new FilledRegion { Loops = boundaries.ToList(), OwnerViewIdValue = viewId.Value, TypeIdValue = typeId.Value };
            return document.AddElement(r, BuiltInCategory.OST_DetailComponents);
        }
    }

    // ---------------------------------------------------------------- dimensions

    public partial class ReferenceArray : ItemArray<Reference> { }

    public partial class DimensionSegment
    {
        internal double? Measured; internal string Override = "";
        public double? Value => Measured;
        public string ValueOverride { get => Override; set => Override = value ?? ""; }
    }

    public partial class DimensionSegmentArray : IEnumerable
    {
        private readonly List<DimensionSegment> _items;
        internal DimensionSegmentArray(List<DimensionSegment> items) { _items = items; }
        public int Size => _items.Count;
        public DimensionSegment get_Item(int index) => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>A dimension along a line between references; it measures them where they stand now.</summary>
    public partial class Dimension : Element
    {
        internal Curve DimLine;
        internal List<Reference> Refs = new List<Reference>();
        internal List<DimensionSegment> Segs = new List<DimensionSegment>();
        internal string Override = "";
        internal string Label;
        internal bool Equal, Alignment;

        public Curve Curve => DimLine;
        public ReferenceArray References { get { var a = new ReferenceArray(); foreach (var r in Refs) a.Append(r); return a; } }
        public int NumberOfSegments => Segs.Count;
        public DimensionSegmentArray Segments => new DimensionSegmentArray(Segs);
        public double? Value => Refs.Count == 2 ? Math.Abs(Measure()[1] - Measure()[0]) : (double?)null;
        public string ValueOverride { get => Override; set { Doc.RequireTransaction(); Override = value ?? ""; } }
        public bool AreSegmentsEqual { get => Equal; set { Doc.RequireTransaction(); Equal = value; } }
        public FamilyParameter FamilyLabel
        {
            get => Doc.FamilyDoc ? Doc.FamilyManager.get_Parameter(Label) : null;
            set { Doc.RequireTransaction(); Label = value?.Definition.Name; }
        }

        /// <summary>Where each reference stands along the dimension line.</summary>
        internal List<double> Measure()
        {
            var l = (Line)DimLine;
            return Refs.Select(r => (Doc.PointOf(r) ?? l.Origin).Subtract(l.Origin).DotProduct(l.Direction)).ToList();
        }

        internal override void OnAdded() => Remeasure();
        internal void Remeasure()
        {
            Segs.Clear();
            if (Refs.Count <= 2 || Alignment) return;
            var at = Measure().OrderBy(x => x).ToList();
            for (int i = 1; i < at.Count; i++) Segs.Add(new DimensionSegment { Measured = at[i] - at[i - 1] });
        }
    }

    public partial class Document
    {
        /// <summary>A point on what a reference names: a face, a curve, a plane, a level or grid, an element's location.</summary>
        internal XYZ PointOf(Reference r)
        {
            var e = GetElement(r.ElementId);
            switch (e)
            {
                case null: return null;
                case Level lv: return new XYZ(0, 0, lv.Elevation);
                case Grid g: return g.Curve.GetEndPoint(0);
                case ReferencePlane rp: return rp.BubbleEnd;
                case CurveElement ce: return (ce.C.GetEndPoint(0) + ce.C.GetEndPoint(1)) / 2;
            }
            if (r.Kind == "face")
            {
                var g = e.get_Geometry(new Options { ComputeReferences = true });
                var face = g?.OfType<Solid>().SelectMany(s => s.Faces).FirstOrDefault(f => f.Reference?.Index == r.Index) as PlanarFace;
                if (face != null) return face.Origin;
            }
            return e.Location switch { LocationPoint lp => lp.Point, LocationCurve lc => lc.Curve.GetEndPoint(0), _ => null };
        }
    }

    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }

    public partial class IndependentTag : Element
    {
        internal long Tagged;
        internal XYZ Head;
        internal bool HasLeaderLine;
        public ElementId TaggedLocalElementId => new ElementId(Tagged);
        public XYZ TagHeadPosition { get => Head; set { Doc.RequireTransaction(); Head = value; } }
        public bool HasLeader { get => HasLeaderLine; set { Doc.RequireTransaction(); HasLeaderLine = value; } }

        /// <summary>Needs a loaded tag family for the element's category.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            document.RequireTransaction();
            var el = document.GetElement(referenceToTag) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference names no element.");
            // Only these five model categories map to a tag category in this stub, so tagging an
            // element of any other category throws below. Revit can tag many more categories once
            // a tag family for them is loaded.
            var tagCat = el.CategoryIdValue switch
            {
                (long)BuiltInCategory.OST_Doors => BuiltInCategory.OST_DoorTags,
                (long)BuiltInCategory.OST_Windows => BuiltInCategory.OST_WindowTags,
                (long)BuiltInCategory.OST_Walls => BuiltInCategory.OST_WallTags,
                (long)BuiltInCategory.OST_Rooms => BuiltInCategory.OST_RoomTags,
                (long)BuiltInCategory.OST_GenericModel => BuiltInCategory.OST_GenericModelTags,
                _ => BuiltInCategory.INVALID,
            };
            var tagType = document.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.CategoryIdValue == (long)tagCat && tagCat != BuiltInCategory.INVALID)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No tag family is loaded for the category.");
            // This stub ignores tagMode and tagOrientation and takes the first tag type of the
            // mapped category. Revit uses the mode to choose category, multi-category or material
            // tags, and the orientation to set the tag's direction.
            var t = new IndependentTag { Tagged = el.IdValue, Head = pnt, HasLeaderLine = addLeader, OwnerViewIdValue = ownerDBViewId.Value, TypeIdValue = tagType.IdValue };
            return document.AddElement(t, tagCat);
        }
        internal override bool DependsOn(long id) => base.DependsOn(id) || Tagged == id;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class ItemFactoryBase
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            Doc.RequireTransaction();
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs two references.");
            if (references.Any(r => Doc.GetElement(r.ElementId) == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("A reference names no element.");
            var d = new Dimension { DimLine = line, Refs = references.ToList(), OwnerViewIdValue = view.IdValue };
            return Doc.AddElement(d, BuiltInCategory.OST_Dimensions);
        }
    }

    public partial class FamilyItemFactory
    {
        /// <summary>Locks a face to a plane: both references must stand in one plane already.</summary>
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2)
        {
            // This stub never checks that the two references already lie in one plane. Revit
            // throws when they are not aligned.
            Doc.RequireTransaction();
            if (Doc.GetElement(reference1.ElementId) == null || Doc.GetElement(reference2.ElementId) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A reference names no element.");
            var d = new Dimension { Refs = new List<Reference> { reference1, reference2 }, Alignment = true, OwnerViewIdValue = view.IdValue, DimLine = Line.CreateBound(XYZ.Zero, XYZ.BasisX) };
            return Doc.AddElement(d, BuiltInCategory.OST_Dimensions);
        }
    }
}
