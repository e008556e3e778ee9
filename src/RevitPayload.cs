/*
 * Plain data classes that System.Text.Json maps to and from snake_case JSON keys through
 * JsonPropertyName attributes, with no logic of their own. A sheet nests viewports, title-block
 * annotations and sheet annotations, and a view nests one RevitViewAnnotations bundle that groups
 * its drawing element lists. Shapes keep one vertex list that their faces index into. Points
 * travel as double arrays in millimetres. The deserializer builds each object with its
 * parameterless constructor and then sets only the keys that are present, so the initializers act
 * as defaults for missing keys and the nullable members stay null to mark a value that was not
 * sent.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Qualeza.RevitAddin
{
    /// <summary>
    /// An arc given by a 2-element centre and a radius. Its angle keys are in radians, unlike the
    /// hatch and text angle keys elsewhere in this model, which are in degrees.
    /// </summary>
    public sealed class RevitDetailArc
    {
        [JsonPropertyName("center_mm")]
        public double[] CenterMm { get; set; } = new double[2];
        [JsonPropertyName("radius_mm")]
        public double RadiusMm { get; set; }
        [JsonPropertyName("start_angle_rad")]
        public double StartAngleRad { get; set; }
        [JsonPropertyName("end_angle_rad")]
        public double EndAngleRad { get; set; }
        [JsonPropertyName("weight_mm")]
        public double WeightMm { get; set; }
    }

    /// <summary>
    /// LoopsMm is a list of loops and each loop is a list of points, so one region can carry
    /// several point loops.
    /// </summary>
    public sealed class RevitFilledRegion
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("pattern_name")]
        public string PatternName { get; set; } = "";
        [JsonPropertyName("is_solid")]
        public bool IsSolid { get; set; }
        /// <summary>
        /// Color and Background stay null when the key is absent, which lets a reader tell a colour
        /// that was not sent apart from any array value. No element count is checked here.
        /// </summary>
        [JsonPropertyName("color")]
        public int[]? Color { get; set; }
        [JsonPropertyName("background")]
        public int[]? Background { get; set; }
        [JsonPropertyName("loops_mm")]
        public List<List<double[]>> LoopsMm { get; set; } = new();
        [JsonPropertyName("hatch_lines")]
        public List<RevitHatchLine> HatchLines { get; set; } = new();
    }

    /// <summary>
    /// One family of parallel pattern lines: an angle in degrees, spacing and origin in mm, a dash
    /// list and a stagger. A missing dashes key leaves an empty list.
    /// </summary>
    public sealed class RevitHatchLine
    {
        [JsonPropertyName("angle_deg")]
        public double AngleDeg { get; set; }
        [JsonPropertyName("spacing_mm")]
        public double SpacingMm { get; set; }
        [JsonPropertyName("origin_mm")]
        public double[] OriginMm { get; set; } = new double[2];
        [JsonPropertyName("dashes_mm")]
        public List<double> DashesMm { get; set; } = new();
        [JsonPropertyName("stagger_mm")]
        public double StaggerMm { get; set; }
    }

    /// <summary>
    /// HAlign and VAlign are plain ints, so values outside 0 to 2 deserialize without error.
    /// </summary>
    public sealed class RevitTextNote
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("text")]
        public string Text { get; set; } = "";
        [JsonPropertyName("origin_mm")]
        public double[] OriginMm { get; set; } = new double[2];
        [JsonPropertyName("rotation_deg")]
        public double RotationDeg { get; set; }
        /// <summary>
        /// Defaults to 0 when absent, unlike RevitTag.PaperHeightMm, which defaults to 2.5.
        /// </summary>
        [JsonPropertyName("paper_height_mm")]
        public double PaperHeightMm { get; set; }
        [JsonPropertyName("font")]
        public string Font { get; set; } = "Arial";
        // 0=Left,1=Center,2=Right.
        [JsonPropertyName("h_align")]
        public int HAlign { get; set; }
        // 0=Top,1=Center,2=Bottom.
        [JsonPropertyName("v_align")]
        public int VAlign { get; set; }
    }

    /// <summary>
    /// TargetKind is a free string that defaults to "Free", and ElementId stays null unless it is
    /// sent.
    /// </summary>
    public sealed class RevitDimReference
    {
        [JsonPropertyName("target_kind")]
        public string TargetKind { get; set; } = "Free";
        [JsonPropertyName("element_id")]
        public string? ElementId { get; set; }
        [JsonPropertyName("sub_ref")]
        public string SubRef { get; set; } = "";
    }

    /// <summary>
    /// Kind and the reference strings are not checked anywhere in this model, so any value read
    /// from JSON is kept as is.
    /// </summary>
    public sealed class RevitDimension
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "Linear";
        [JsonPropertyName("points_mm")]
        public List<double[]> PointsMm { get; set; } = new();
        /// <summary>
        /// A missing key leaves [0, 0] here, which is a zero-length direction.
        /// </summary>
        [JsonPropertyName("direction")]
        public double[] Direction { get; set; } = new double[2];
        [JsonPropertyName("offset_mm")]
        public double OffsetMm { get; set; }
        [JsonPropertyName("override_text")]
        public string OverrideText { get; set; } = "";
        [JsonPropertyName("references")]
        public List<RevitDimReference> References { get; set; } = new();
    }

    /// <summary>
    /// Every list starts empty, so a view with no annotations serializes as empty arrays rather
    /// than nulls.
    /// </summary>
    public sealed class RevitViewAnnotations
    {
        [JsonPropertyName("detail_lines")]
        public List<RevitDetailLine> DetailLines { get; set; } = new();
        [JsonPropertyName("detail_arcs")]
        public List<RevitDetailArc> DetailArcs { get; set; } = new();
        [JsonPropertyName("filled_regions")]
        public List<RevitFilledRegion> FilledRegions { get; set; } = new();
        [JsonPropertyName("text_notes")]
        public List<RevitTextNote> TextNotes { get; set; } = new();
        [JsonPropertyName("dimensions")]
        public List<RevitDimension> Dimensions { get; set; } = new();
        [JsonPropertyName("leaders")]
        public List<RevitLeader> Leaders { get; set; } = new();
        [JsonPropertyName("tags")]
        public List<RevitTag> Tags { get; set; } = new();
    }

    /// <summary>
    /// ViewType defaults to "FloorPlan" and Scale to 100 when those keys are absent.
    /// </summary>
    public sealed class RevitView
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("view_type")]
        public string ViewType { get; set; } = "FloorPlan";
        [JsonPropertyName("scale")]
        public int Scale { get; set; } = 100;
        /// <summary>
        /// LevelId, the two heights, CutLine and SubKind are nullable, so an absent key stays null
        /// instead of becoming an empty string or zero.
        /// </summary>
        [JsonPropertyName("level_id")]
        public string? LevelId { get; set; }
        [JsonPropertyName("cut_height_mm")]
        public double? CutHeightMm { get; set; }
        [JsonPropertyName("bottom_offset_mm")]
        public double? BottomOffsetMm { get; set; }
        [JsonPropertyName("cut_line")]
        public RevitCutLine? CutLine { get; set; }
        [JsonPropertyName("sub_kind")]
        public string? SubKind { get; set; }
        [JsonPropertyName("annotations")]
        public RevitViewAnnotations Annotations { get; set; } = new();
    }

    /// <summary>
    /// A line from StartMm to EndMm with a depth and a 2-element LookDir. All three arrays default
    /// to zero-filled pairs.
    /// </summary>
    public sealed class RevitCutLine
    {
        [JsonPropertyName("start_mm")]
        public double[] StartMm { get; set; } = new double[2];
        [JsonPropertyName("end_mm")]
        public double[] EndMm { get; set; } = new double[2];
        [JsonPropertyName("depth_mm")]
        public double DepthMm { get; set; }
        [JsonPropertyName("look_dir")]
        public double[] LookDir { get; set; } = new double[2];
    }

    /// <summary>
    /// Places one view on a sheet. ViewId is a plain string, and the centre and size are in sheet
    /// millimetres, each defaulting to [0, 0].
    /// </summary>
    public sealed class RevitViewport
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("title")]
        public string Title { get; set; } = "";
        [JsonPropertyName("view_id")]
        public string ViewId { get; set; } = "";
        [JsonPropertyName("scale")]
        public int Scale { get; set; } = 100;
        [JsonPropertyName("center_on_sheet_mm")]
        public double[] CenterOnSheetMm { get; set; } = new double[2];
        [JsonPropertyName("size_on_sheet_mm")]
        public double[] SizeOnSheetMm { get; set; } = new double[2];
        /// <summary>
        /// Sheet-mm center of the viewport as given by the source file.
        /// Null when none was given.
        /// </summary>
        [JsonPropertyName("source_center_mm")]
        public double[]? SourceCenterMm { get; set; }
    }

    public sealed class RevitSheet
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("code")]
        public string Code { get; set; } = "";
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// The three paper defaults match the A3 size of 420 by 297 mm, but they are independent.
        /// Setting PaperSize to another size leaves the width and height at 420 and 297 unless
        /// those keys are sent too.
        /// </summary>
        [JsonPropertyName("paper_size")]
        public string PaperSize { get; set; } = "A3";
        [JsonPropertyName("paper_width_mm")]
        public double PaperWidthMm { get; set; } = 420;
        [JsonPropertyName("paper_height_mm")]
        public double PaperHeightMm { get; set; } = 297;
        /// <summary>
        /// Family name of the title block.
        /// </summary>
        [JsonPropertyName("title_block_name")]
        public string TitleBlockName { get; set; } = "";
        /// <summary>
        /// Annotations on the title block itself.
        /// </summary>
        [JsonPropertyName("title_block")]
        public RevitViewAnnotations TitleBlock { get; set; } = new();
        [JsonPropertyName("viewports")]
        public List<RevitViewport> Viewports { get; set; } = new();
        [JsonPropertyName("annotations")]
        public RevitViewAnnotations Annotations { get; set; } = new();
    }

    /// <summary>
    /// A polyline leader stored as an ordered list of mm points with an arrow size. A missing
    /// points key leaves an empty list.
    /// </summary>
    public sealed class RevitLeader
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("points_mm")]
        public List<double[]> PointsMm { get; set; } = new();
        [JsonPropertyName("arrow_size_mm")]
        public double ArrowSizeMm { get; set; }
    }

    /// <summary>
    /// ElementId and TargetMm are nullable, so a tag can be sent with only its text and head point.
    /// </summary>
    public sealed class RevitTag
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("text")]
        public string Text { get; set; } = "";
        [JsonPropertyName("head_mm")]
        public double[] HeadMm { get; set; } = new double[2];
        [JsonPropertyName("element_id")]
        public string? ElementId { get; set; }
        [JsonPropertyName("target_mm")]
        public double[]? TargetMm { get; set; }
        [JsonPropertyName("paper_height_mm")]
        public double PaperHeightMm { get; set; } = 2.5;
    }

    /// <summary>
    /// A 3D body stored as one shared vertex list, with faces that point into it by index, so a
    /// vertex used by several polygons is sent only once.
    /// </summary>
    public sealed class RevitShape
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        /// <summary>Stabil etikett, eks. "Fundament" / "Søyle 1".</summary>
        [JsonPropertyName("tag")]
        public string Tag { get; set; } = "";
        /// <summary>Hjørnepunkter i mm.</summary>
        [JsonPropertyName("vertices_mm")]
        public List<double[]> VerticesMm { get; set; } = new();
        /// <summary>Flater, hver med sine polygoner + material-id.</summary>
        [JsonPropertyName("faces")]
        public List<RevitShapeFaces> Faces { get; set; } = new();
    }

    /// <summary>
    /// Polygons index VerticesMm by position, and nothing here checks the range. With four
    /// vertices, an index of 4 (outside the valid 0 to 3) still deserializes. A square face on
    /// those vertices would be [0, 1, 2, 3].
    /// </summary>
    public sealed class RevitShapeFaces
    {
        [JsonPropertyName("material_id")]
        public string MaterialId { get; set; } = "";
        /// <summary>Hver polygon er en liste av indekser i
        /// <see cref="RevitShape.VerticesMm"/>.</summary>
        [JsonPropertyName("polygons")]
        public List<int[]> Polygons { get; set; } = new();
    }

    /// <summary>
    /// Explicit values fix each member's number, so reordering the members does not change what 0,
    /// 1 or 2 mean.
    /// </summary>
    internal enum BoxKind
    {
        Point = 0,
        Column = 1,
        Beam = 2,
    }
}
