/*
 * Defines a tree of mutable classes for JSON serialisation. The root, RevitPackage, holds project
 * details plus one list per kind of type or element, and every list starts empty. Each property
 * carries a JsonPropertyName attribute, so the JSON uses snake_case keys whatever the C# names
 * are. Elements point at levels, types and materials only through string ids such as level_id,
 * wall_type_id, material_id and host_wall_id, and no class here checks that an id matches
 * anything. Lengths carry an _mm suffix and angles _deg, and nothing converts units.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Qualeza.RevitAddin;

/// <summary>
/// Root of the serialised tree. Every collection is initialised, so a package with nothing added
/// still writes each list key as an empty JSON array instead of null.
/// </summary>
public sealed class RevitPackage
{
    /// <summary>
    /// Defaults to 1 when the object is constructed. During deserialisation System.Text.Json does
    /// not call the setter for a missing key, so a document without schema_version still reads as
    /// 1.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("application")]
    public string Application { get; set; } = "QUALEZA";

    /// <summary>
    /// Only a label, written as given. Nothing here scales lengths if it changes, so every _mm
    /// value must already be in millimetres when it is assigned.
    /// </summary>
    [JsonPropertyName("units")]
    public string Units { get; set; } = "mm";

    [JsonPropertyName("project_info")]
    public RevitProjectInfo ProjectInfo { get; set; } = new();

    /// <summary>
    /// Assigning JSON null through deserialisation replaces these initialised lists with null, so
    /// readers cannot rely on non-null collections after reading untrusted input.
    /// </summary>
    [JsonPropertyName("levels")]
    public List<RevitLevel> Levels { get; set; } = new();

    [JsonPropertyName("grids")]
    public List<RevitGrid> Grids { get; set; } = new();

    [JsonPropertyName("building_materials")]
    public List<RevitBuildingMaterial> BuildingMaterials { get; set; } = new();

    [JsonPropertyName("profiles")]
    public List<RevitProfile> Profiles { get; set; } = new();

    /// <summary>
    /// Wall types and floor types share RevitCompoundType, so both lists have the same layered
    /// structure and differ only by their JSON key.
    /// </summary>
    [JsonPropertyName("wall_types")]
    public List<RevitCompoundType> WallTypes { get; set; } = new();

    [JsonPropertyName("floor_types")]
    public List<RevitCompoundType> FloorTypes { get; set; } = new();

    [JsonPropertyName("opening_types")]
    public List<RevitOpeningType> OpeningTypes { get; set; } = new();

    [JsonPropertyName("walls")]
    public List<RevitWall> Walls { get; set; } = new();

    [JsonPropertyName("openings")]
    public List<RevitOpening> Openings { get; set; } = new();

    [JsonPropertyName("floors")]
    public List<RevitFloor> Floors { get; set; } = new();

    [JsonPropertyName("roofs")]
    public List<RevitRoof> Roofs { get; set; } = new();

    [JsonPropertyName("columns")]
    public List<RevitColumn> Columns { get; set; } = new();

    [JsonPropertyName("beams")]
    public List<RevitBeam> Beams { get; set; } = new();

    [JsonPropertyName("stairs")]
    public List<RevitStair> Stairs { get; set; } = new();

    [JsonPropertyName("railings")]
    public List<RevitRailing> Railings { get; set; } = new();

    [JsonPropertyName("rooms")]
    public List<RevitRoom> Rooms { get; set; } = new();

    [JsonPropertyName("fixtures")]
    public List<RevitFixture> Fixtures { get; set; } = new();

    [JsonPropertyName("ceilings")]
    public List<RevitCeiling> Ceilings { get; set; } = new();

    [JsonPropertyName("shapes")]
    public List<RevitShape> Shapes { get; set; } = new();

    [JsonPropertyName("views")]
    public List<RevitView> Views { get; set; } = new();

    [JsonPropertyName("sheets")]
    public List<RevitSheet> Sheets { get; set; } = new();
}

/// <summary>
/// String members default to empty strings, so a fresh instance writes "" for each rather than
/// null.
/// </summary>
public sealed class RevitProjectInfo
{
    [JsonPropertyName("project_name")]   public string ProjectName { get; set; } = "";
    [JsonPropertyName("project_number")] public string ProjectNumber { get; set; } = "";
    [JsonPropertyName("client_name")]    public string ClientName { get; set; } = "";
    [JsonPropertyName("project_address")] public string ProjectAddress { get; set; } = "";
    [JsonPropertyName("author")]         public string Author { get; set; } = "";
    /// <summary>
    /// Extra name/value pairs, written as a JSON object whose property names are the dictionary
    /// keys used verbatim.
    /// </summary>
    [JsonPropertyName("fields")]         public Dictionary<string, string> Fields { get; set; } = new();
}

/// <summary>
/// A level's Id has the same string form as the level_id and top_level_id values elsewhere in this
/// file. Nothing here enforces that ids are unique or that references match. The three lengths
/// default to 0.
/// </summary>
public sealed class RevitLevel
{
    [JsonPropertyName("id")]           public string Id { get; set; } = "";
    [JsonPropertyName("ifc_guid")]     public string IfcGuid { get; set; } = "";
    [JsonPropertyName("name")]         public string Name { get; set; } = "";
    [JsonPropertyName("elevation_mm")] public double ElevationMm { get; set; }
    [JsonPropertyName("height_mm")]    public double HeightMm { get; set; }
    [JsonPropertyName("cut_height_mm")] public double CutHeightMm { get; set; }
}

public sealed class RevitGrid
{
    [JsonPropertyName("id")]       public string Id { get; set; } = "";
    [JsonPropertyName("label")]    public string Label { get; set; } = "";
    /// <summary>
    /// Two-element arrays that default to [0, 0]. The length is not enforced, so a three-element
    /// array that is assigned is written as three JSON numbers.
    /// </summary>
    [JsonPropertyName("start_mm")] public double[] StartMm { get; set; } = new double[2];
    [JsonPropertyName("end_mm")]   public double[] EndMm { get; set; } = new double[2];
}

public sealed class RevitBuildingMaterial
{
    [JsonPropertyName("id")]                 public string Id { get; set; } = "";
    [JsonPropertyName("name")]               public string Name { get; set; } = "";
    /// <summary>
    /// A free string defaulting to "Generic"; any text is accepted and round-trips unchanged.
    /// </summary>
    [JsonPropertyName("revit_material_class")] public string RevitMaterialClass { get; set; } = "Generic";
    /// <summary>
    /// Typed as int rather than byte, so values outside 0 to 255 are not rejected by the type.
    /// Defaults to [0, 0, 0].
    /// </summary>
    [JsonPropertyName("color_rgb")]          public int[] ColorRgb { get; set; } = new int[3];
    /// <summary>
    /// The byte type limits the value to 0..255 and it is written as a plain JSON number.
    /// Deserialising a number outside that range, such as 300, makes System.Text.Json throw.
    /// </summary>
    [JsonPropertyName("transparency_pct")]   public byte TransparencyPct { get; set; }
    [JsonPropertyName("cut_pattern")]        public string CutPattern { get; set; } = "";
    /// <summary>
    /// Nullable. With default serialiser options a null here is written as JSON null rather than
    /// the key being left out.
    /// </summary>
    [JsonPropertyName("texture_file")]       public string? TextureFile { get; set; }
    /// <summary>
    /// Also nullable, and also written as JSON null when unset under default options. When present,
    /// the array length is not checked.
    /// </summary>
    [JsonPropertyName("texture_size_mm")]    public double[]? TextureSizeMm { get; set; }
}

public sealed class RevitProfile
{
    [JsonPropertyName("id")]       public string Id { get; set; } = "";
    [JsonPropertyName("name")]     public string Name { get; set; } = "";
    /// <summary>
    /// A free string defaulting to "Rect" rather than an enum, so unknown shape names pass through
    /// serialisation unchecked.
    /// </summary>
    [JsonPropertyName("shape")]    public string Shape { get; set; } = "Rect";
    [JsonPropertyName("width_mm")]  public double WidthMm { get; set; }
    [JsonPropertyName("height_mm")] public double HeightMm { get; set; }
}

public sealed class RevitCompoundLayer
{
    [JsonPropertyName("function")]     public string Function { get; set; } = "Structure";
    /// <summary>
    /// A plain string key. A layer whose id matches no material is still valid as far as these
    /// classes are concerned.
    /// </summary>
    [JsonPropertyName("material_id")]  public string MaterialId { get; set; } = "";
    [JsonPropertyName("thickness_mm")] public double ThicknessMm { get; set; }
    /// <summary>
    /// Both flags default to false; neither is derived from Function or from the layer's position
    /// in the list.
    /// </summary>
    [JsonPropertyName("is_core")]      public bool IsCore { get; set; }
    [JsonPropertyName("wraps")]        public bool Wraps { get; set; }
}

public sealed class RevitCompoundType
{
    [JsonPropertyName("id")]                   public string Id { get; set; } = "";
    [JsonPropertyName("name")]                 public string Name { get; set; } = "";
    /// <summary>
    /// Stored independently of Layers. Nothing keeps it equal to their sum: layers of 15, 200 and
    /// 15 mm add up to 230, but this property stays at whatever was assigned, 0 by default.
    /// </summary>
    [JsonPropertyName("total_thickness_mm")]   public double TotalThicknessMm { get; set; }
    /// <summary>
    /// List order is the only layer order that is kept; JSON arrays preserve it through
    /// serialisation.
    /// </summary>
    [JsonPropertyName("layers")]               public List<RevitCompoundLayer> Layers { get; set; } = new();
}

public sealed class RevitOpeningType
{
    [JsonPropertyName("id")]              public string Id { get; set; } = "";
    [JsonPropertyName("name")]            public string Name { get; set; } = "";
    /// <summary>
    /// Category as a string defaulting to the Revit built-in category name OST_Doors. Any text is
    /// accepted and round-trips unchanged.
    /// </summary>
    [JsonPropertyName("revit_category")]  public string RevitCategory { get; set; } = "OST_Doors";
    [JsonPropertyName("width_mm")]        public double WidthMm { get; set; }
    [JsonPropertyName("height_mm")]       public double HeightMm { get; set; }
    [JsonPropertyName("default_sill_mm")] public double DefaultSillMm { get; set; }
    /// <summary>
    /// A free string defaulting to "SingleSwing"; not checked against any set of values.
    /// </summary>
    [JsonPropertyName("operation")]       public string Operation { get; set; } = "SingleSwing";
}

public sealed class RevitWall
{
    [JsonPropertyName("id")]                   public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]             public string LevelId { get; set; } = "";
    [JsonPropertyName("start_mm")]             public double[] StartMm { get; set; } = new double[2];
    [JsonPropertyName("end_mm")]               public double[] EndMm { get; set; } = new double[2];
    [JsonPropertyName("wall_type_id")]         public string WallTypeId { get; set; } = "";
    /// <summary>
    /// A free string defaulting to "WallCenterline".
    /// </summary>
    [JsonPropertyName("location_line")]        public string LocationLine { get; set; } = "WallCenterline";
    /// <summary>
    /// UnconnectedHeightMm and the nullable TopLevelId can both be set at once. Which one applies
    /// is left to whatever reads the JSON.
    /// </summary>
    [JsonPropertyName("unconnected_height_mm")] public double UnconnectedHeightMm { get; set; }
    [JsonPropertyName("top_level_id")]         public string? TopLevelId { get; set; }
    [JsonPropertyName("base_offset_mm")]       public double BaseOffsetMm { get; set; }
    [JsonPropertyName("top_offset_mm")]        public double TopOffsetMm { get; set; }
    [JsonPropertyName("bulge")]                public double Bulge { get; set; }
    /// <summary>
    /// Stored independently of the referenced wall type's TotalThicknessMm; nothing keeps the two
    /// equal.
    /// </summary>
    [JsonPropertyName("thickness_mm")]         public double ThicknessMm { get; set; }
    [JsonPropertyName("flipped")]              public bool Flipped { get; set; }
    [JsonPropertyName("structural")]           public bool Structural { get; set; }
}

public sealed class RevitOpening
{
    [JsonPropertyName("id")]                  public string Id { get; set; } = "";
    [JsonPropertyName("revit_category")]      public string RevitCategory { get; set; } = "OST_Doors";
    /// <summary>
    /// HostWallId and LevelId are separate strings, so nothing here ensures that the opening's
    /// level matches its host wall's level.
    /// </summary>
    [JsonPropertyName("host_wall_id")]        public string HostWallId { get; set; } = "";
    [JsonPropertyName("level_id")]            public string LevelId { get; set; } = "";
    [JsonPropertyName("type_id")]             public string TypeId { get; set; } = "";
    /// <summary>
    /// Three components defaulting to [0, 0, 0], unlike the two-element plan points used by walls,
    /// columns and fixtures.
    /// </summary>
    [JsonPropertyName("location_mm")]         public double[] LocationMm { get; set; } = new double[3];
    [JsonPropertyName("sill_height_mm")]      public double SillHeightMm { get; set; }
    /// <summary>
    /// Instance width and height sit alongside the type's WidthMm and HeightMm; neither is copied
    /// from the other.
    /// </summary>
    [JsonPropertyName("width_mm")]            public double WidthMm { get; set; }
    [JsonPropertyName("height_mm")]           public double HeightMm { get; set; }
    [JsonPropertyName("hand_flipped")]        public bool HandFlipped { get; set; }
    [JsonPropertyName("facing_flipped")]      public bool FacingFlipped { get; set; }
}

public sealed class RevitFloor
{
    [JsonPropertyName("id")]             public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]       public string LevelId { get; set; } = "";
    [JsonPropertyName("floor_type_id")]  public string FloorTypeId { get; set; } = "";
    /// <summary>
    /// Each point is its own double[]. A 4000 mm square could be [0,0], [4000,0], [4000,4000],
    /// [0,4000]. Whether the last point repeats the first, and which winding is used, are not
    /// enforced.
    /// </summary>
    [JsonPropertyName("outer_loop_mm")]  public List<double[]> OuterLoopMm { get; set; } = new();
    /// <summary>
    /// One inner list per hole, each shaped like OuterLoopMm. An empty list means the floor has no
    /// holes.
    /// </summary>
    [JsonPropertyName("void_loops_mm")]  public List<List<double[]>> VoidLoopsMm { get; set; } = new();
    [JsonPropertyName("top_offset_mm")]  public double TopOffsetMm { get; set; }
    [JsonPropertyName("thickness_mm")]   public double ThicknessMm { get; set; }
    [JsonPropertyName("structural")]     public bool Structural { get; set; }
}

public sealed class RevitRoof
{
    [JsonPropertyName("id")]                public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]          public string LevelId { get; set; } = "";
    [JsonPropertyName("outer_loop_mm")]     public List<double[]> OuterLoopMm { get; set; } = new();
    [JsonPropertyName("material_id")]       public string MaterialId { get; set; } = "";
    [JsonPropertyName("base_offset_mm")]    public double BaseOffsetMm { get; set; }
    [JsonPropertyName("thickness_mm")]      public double ThicknessMm { get; set; }
    [JsonPropertyName("eave_overhang_mm")]  public double EaveOverhangMm { get; set; }
    /// <summary>
    /// A single SlopeDeg is kept alongside the per-edge list; neither is computed from the other.
    /// </summary>
    [JsonPropertyName("slope_deg")]         public double SlopeDeg { get; set; }
    /// <summary>
    /// Its count is not tied to the number of points in OuterLoopMm. A four-point loop with two
    /// entries here still serialises without complaint.
    /// </summary>
    [JsonPropertyName("edge_slopes_deg")]   public List<double> EdgeSlopesDeg { get; set; } = new();
}

public sealed class RevitColumn
{
    [JsonPropertyName("id")]                   public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]             public string LevelId { get; set; } = "";
    /// <summary>
    /// Two plan components defaulting to [0, 0]. Elevation comes only from the level and offsets.
    /// </summary>
    [JsonPropertyName("location_mm")]          public double[] LocationMm { get; set; } = new double[2];
    /// <summary>
    /// A free string defaulting to "Rect", as in RevitProfile.
    /// </summary>
    [JsonPropertyName("shape")]                public string Shape { get; set; } = "Rect";
    [JsonPropertyName("width_mm")]             public double WidthMm { get; set; }
    [JsonPropertyName("depth_mm")]             public double DepthMm { get; set; }
    [JsonPropertyName("unconnected_height_mm")] public double UnconnectedHeightMm { get; set; }
    [JsonPropertyName("top_level_id")]         public string? TopLevelId { get; set; }
    [JsonPropertyName("base_offset_mm")]       public double BaseOffsetMm { get; set; }
    [JsonPropertyName("top_offset_mm")]        public double TopOffsetMm { get; set; }
    [JsonPropertyName("rotation_deg")]         public double RotationDeg { get; set; }
}

public sealed class RevitBeam
{
    [JsonPropertyName("id")]             public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]       public string LevelId { get; set; } = "";
    [JsonPropertyName("start_mm")]       public double[] StartMm { get; set; } = new double[2];
    [JsonPropertyName("end_mm")]         public double[] EndMm { get; set; } = new double[2];
    [JsonPropertyName("width_mm")]       public double WidthMm { get; set; }
    [JsonPropertyName("height_mm")]      public double HeightMm { get; set; }
    /// <summary>
    /// Nullable like the wall's TopLevelId. Unlike walls and columns, there is no base offset
    /// field.
    /// </summary>
    [JsonPropertyName("top_level_id")]   public string? TopLevelId { get; set; }
    [JsonPropertyName("top_offset_mm")]  public double TopOffsetMm { get; set; }
    [JsonPropertyName("material_id")]    public string MaterialId { get; set; } = "";
}

public sealed class RevitStair
{
    [JsonPropertyName("id")]               public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]         public string LevelId { get; set; } = "";
    [JsonPropertyName("baseline_mm")]      public List<double[]> BaselineMm { get; set; } = new();
    [JsonPropertyName("base_offset_mm")]   public double BaseOffsetMm { get; set; }
    [JsonPropertyName("total_height_mm")]  public double TotalHeightMm { get; set; }
    [JsonPropertyName("width_mm")]         public double WidthMm { get; set; }
    /// <summary>
    /// Stored independently of TotalHeightMm. For example, 3000 mm over 18 risers gives about 166.7
    /// mm each only if a reader divides; nothing here computes or checks it.
    /// </summary>
    [JsonPropertyName("riser_count")]      public int RiserCount { get; set; }
    [JsonPropertyName("tread_depth_mm")]   public double TreadDepthMm { get; set; }
}

public sealed class RevitRailing
{
    [JsonPropertyName("id")]             public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]       public string LevelId { get; set; } = "";
    /// <summary>
    /// An open list of points, each its own double[]; any number of points, including none,
    /// serialises.
    /// </summary>
    [JsonPropertyName("path_mm")]        public List<double[]> PathMm { get; set; } = new();
    [JsonPropertyName("base_offset_mm")] public double BaseOffsetMm { get; set; }
    [JsonPropertyName("height_mm")]      public double HeightMm { get; set; }
}

public sealed class RevitRoom
{
    [JsonPropertyName("id")]         public string Id { get; set; } = "";
    [JsonPropertyName("level_id")]   public string LevelId { get; set; } = "";
    [JsonPropertyName("number")]     public string Number { get; set; } = "";
    [JsonPropertyName("name")]       public string Name { get; set; } = "";
    /// <summary>
    /// Only a label point and a height are held; a room carries no boundary loop in this class.
    /// </summary>
    [JsonPropertyName("label_pos_mm")] public double[] LabelPosMm { get; set; } = new double[2];
    [JsonPropertyName("height_mm")]  public double HeightMm { get; set; }
}

public sealed class RevitCeiling
{
    [JsonPropertyName("id")]            public string Id { get; set; } = "";
    [JsonPropertyName("name")]          public string Name { get; set; } = "";
    [JsonPropertyName("level_id")]      public string LevelId { get; set; } = "";
    /// <summary>
    /// Same loop layout as RevitFloor: one outer point list plus one list per hole.
    /// </summary>
    [JsonPropertyName("outer_loop_mm")] public List<double[]> OuterLoopMm { get; set; } = new();
    [JsonPropertyName("void_loops_mm")] public List<List<double[]>> VoidLoopsMm { get; set; } = new();
    [JsonPropertyName("height_mm")]     public double HeightMm { get; set; }
    [JsonPropertyName("thickness_mm")]  public double ThicknessMm { get; set; }
    [JsonPropertyName("material_id")]   public string MaterialId { get; set; } = "";
}

public sealed class RevitFixture
{
    [JsonPropertyName("id")]              public string Id { get; set; } = "";
    [JsonPropertyName("fixture_kind")]    public string FixtureKind { get; set; } = "";
    [JsonPropertyName("name")]            public string Name { get; set; } = "";
    [JsonPropertyName("level_id")]        public string LevelId { get; set; } = "";
    [JsonPropertyName("location_mm")]     public double[] LocationMm { get; set; } = new double[2];
    [JsonPropertyName("base_offset_mm")]  public double BaseOffsetMm { get; set; }
    [JsonPropertyName("rotation_deg")]    public double RotationDeg { get; set; }
    [JsonPropertyName("width_mm")]        public double WidthMm { get; set; }
    [JsonPropertyName("depth_mm")]        public double DepthMm { get; set; }
    [JsonPropertyName("height_mm")]       public double HeightMm { get; set; }
    /// <summary>
    /// Nullable. Body and DefaultBody are independent, so both, either or neither can be set, and
    /// nothing here resolves the combination.
    /// </summary>
    [JsonPropertyName("body")]            public RevitShape? Body { get; set; }
    [JsonPropertyName("default_body")]    public bool DefaultBody { get; set; }
    /// <summary>
    /// A list of polylines, each a list of point arrays. An empty outer list writes [].
    /// </summary>
    [JsonPropertyName("plan_symbol_mm")]  public List<List<double[]>> PlanSymbolMm { get; set; } = new();
}

public sealed class RevitDetailLine
{
    [JsonPropertyName("start_mm")]   public double[] StartMm { get; set; } = new double[2];
    [JsonPropertyName("end_mm")]     public double[] EndMm { get; set; } = new double[2];
    /// <summary>
    /// A plain integer code, written as a JSON number; its meaning is not defined in this file.
    /// </summary>
    [JsonPropertyName("line_type")]  public int LineType { get; set; }
    [JsonPropertyName("weight_mm")]  public double WeightMm { get; set; }
}
