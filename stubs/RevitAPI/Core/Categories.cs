// Stand-in for the Revit API (not Revit's code): built-in categories and parameters (only those the
// add-in names, plus the categories the stand-in's own elements are put in), the document's
// category table with sub-categories, and graphics styles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Doors = -2000023, OST_Windows = -2000014, OST_Floors = -2000032, OST_Roofs = -2000035,
        OST_Ceilings = -2000038, OST_Stairs = -2000120, OST_StairsRailing = -2000126, OST_Rooms = -2000160,
        OST_RoomTags = -2000480, OST_GenericModel = -2000151, OST_Columns = -2000100, OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320, OST_PlumbingFixtures = -2001160, OST_Levels = -2000240, OST_Grids = -2000220,
        OST_Lines = -2000051, OST_Viewers = -2000279, OST_TitleBlocks = -2000280, OST_Sheets = -2003100, OST_Views = -2000278,
        OST_Materials = -2000700, OST_TextNotes = -2000300, OST_Dimensions = -2000260, OST_DetailComponents = -2002000,
        OST_CLines = -2000049, OST_Viewports = -2000510, OST_GenericModelTags = -2005003, OST_DoorTags = -2000460,
        OST_WindowTags = -2000600, OST_WallTags = -2005010, OST_MultiCategoryTags = -2008057, OST_SectionBox = -2000301,
        OST_ProjectInformation = -2003101, OST_StairsRuns = -2000123, OST_StairsLandings = -2000122,
        OST_RailingTopRail = -2000985, OST_IOSModelGroups = -2000095, OST_FillPatterns = -2000186,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MARK = -1001203, CEILING_HEIGHTABOVELEVEL_PARAM = -1007203,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001108, FAMILY_BASE_LEVEL_PARAM = -1001107, FAMILY_HEIGHT_PARAM = -1001300,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001110, FAMILY_TOP_LEVEL_PARAM = -1001109, FAMILY_WIDTH_PARAM = -1001301,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001201, INSTANCE_SILL_HEIGHT_PARAM = -1001364, LINE_PEN = -1005100,
        MATERIAL_ID_PARAM = -1001220, ROOF_LEVEL_OFFSET_PARAM = -1001410, ROOM_UPPER_OFFSET = -1006400,
        SECTION_COARSER_SCALE_PULLDOWN_METRIC = -1005002, STRUCTURAL_MATERIAL_PARAM = -1001401, TEXT_BACKGROUND = -1005004,
        TEXT_FONT = -1005005, TEXT_SIZE = -1005006, TEXT_STYLE_BOLD = -1005007, VIEWER_ANNOTATION_CROP_ACTIVE = -1005010,
        VIEWPORT_ATTR_SHOW_LABEL = -1005011, WALL_BASE_CONSTRAINT = -1001107 - 2000, WALL_BASE_OFFSET = -1001105,
        WALL_HEIGHT_TYPE = -1001103, WALL_TOP_OFFSET = -1001106, WALL_USER_HEIGHT_PARAM = -1001101,
        LEVEL_ELEV = -1007000, WALL_KEY_REF_PARAM = -1001100, CURVE_ELEM_LENGTH = -1004005, HOST_AREA_COMPUTED = -1012805,
        HOST_VOLUME_COMPUTED = -1012806, ROOM_AREA = -1006902, ROOM_NAME = -1006901, ROOM_NUMBER = -1006900,
        ROOF_SLOPE = -1001411, STAIRS_ACTUAL_RISER_HEIGHT = -1007209, VIEW_SCALE = -1005103, VIEW_NAME = -1005104,
        SHEET_NUMBER = -1005105, SHEET_NAME = -1005106, SYMBOL_NAME_PARAM = -1002002, ELEM_FAMILY_PARAM = -1002003,
        FAMILY_LEVEL_PARAM = -1001111, INSTANCE_ELEVATION_PARAM = -1001112, INSTANCE_HEAD_HEIGHT_PARAM = -1001365,
        STRUCTURAL_BEAM_END0_ELEVATION = -1001500, STRUCTURAL_BEAM_END1_ELEVATION = -1001501,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001502, DOOR_WIDTH = -1001302, DOOR_HEIGHT = -1001303,
        WINDOW_WIDTH = -1001304, WINDOW_HEIGHT = -1001305, WALL_ATTR_WIDTH_PARAM = -1001000,
    }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }
    public enum GraphicsStyleType { Projection = 1, Cut = 2 }

    /// <summary>The document's categories: built-in ones made on first use, and sub-categories.</summary>
    internal partial class CategoryTable
    {
        internal List<Category> All = new List<Category>();

        internal Category FindById(long id)
        {
            var c = All.FirstOrDefault(x => x.IdValue == id);
            if (c == null && id < 0 && Enum.IsDefined(typeof(BuiltInCategory), id) && id != -1) c = Make((BuiltInCategory)id);
            return c;
        }

        private Category Make(BuiltInCategory bic)
        {
            // The name is the enum name with its four-letter prefix cut off, so
            // OST_StructuralFraming becomes StructuralFraming. Revit instead gives the category's
            // display name, which is Structural Framing in English.
            var name = bic.ToString().Substring(4);
            var c = new Category { IdValue = (long)bic, CategoryName = name, ParentId = -1, Type = IsModel(bic) ? CategoryType.Model : CategoryType.Annotation };
            All.Add(c);
            return c;
        }

        private static bool IsModel(BuiltInCategory b) => b switch
        {
            BuiltInCategory.OST_Walls or BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows or BuiltInCategory.OST_Floors
                or BuiltInCategory.OST_Roofs or BuiltInCategory.OST_Ceilings or BuiltInCategory.OST_Stairs or BuiltInCategory.OST_StairsRailing
                or BuiltInCategory.OST_Rooms or BuiltInCategory.OST_GenericModel or BuiltInCategory.OST_Columns
                or BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_PlumbingFixtures
                or BuiltInCategory.OST_StairsRuns or BuiltInCategory.OST_StairsLandings or BuiltInCategory.OST_RailingTopRail => true,
            _ => false
        };
    }

    public partial class Category
    {
        internal long IdValue;
        internal string CategoryName;
        internal long ParentId = -1;
        internal CategoryType Type;
        internal int ProjectionWeight = 1, CutWeight = 1;
        internal long ProjectionStyleId = -1, CutStyleId = -1;
        [NonSerialized] internal Document Doc;

        public ElementId Id => new ElementId(IdValue);
        public string Name => CategoryName;
        public CategoryType CategoryType => Type;
        public Category Parent => ParentId == -1 ? null : Doc?.Categories.FindById(ParentId);
        public bool AllowsBoundParameters => Type == CategoryType.Model;
        public BuiltInCategory BuiltInCategory => IdValue < 0 ? (BuiltInCategory)IdValue : BuiltInCategory.INVALID;

        public CategoryNameMap SubCategories => new CategoryNameMap(Doc.Categories.All.Where(c => c.ParentId == IdValue).Select(c => { c.Doc = Doc; return c; }));

        public static Category GetCategory(Document doc, BuiltInCategory bic)
        {
            var c = doc.Categories.FindById((long)bic);
            if (c != null) c.Doc = doc;
            return c;
        }
        public static Category GetCategory(Document doc, ElementId id)
        {
            var c = doc.Categories.FindById(id.Value);
            if (c != null) c.Doc = doc;
            return c;
        }

        public int? GetLineWeight(GraphicsStyleType t) => t == GraphicsStyleType.Projection ? ProjectionWeight : CutWeight;
        public void SetLineWeight(int weight, GraphicsStyleType t)
        {
            Doc?.RequireTransaction();
            if (weight < 1 || weight > 16) throw new Autodesk.Revit.Exceptions.ArgumentException("Line weight must be 1 to 16.");
            if (t == GraphicsStyleType.Projection) ProjectionWeight = weight; else CutWeight = weight;
        }

        /// <summary>The style element of this (sub-)category, made the first time it is asked for.</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType t)
        {
            var id = t == GraphicsStyleType.Projection ? ProjectionStyleId : CutStyleId;
            if (id >= 0 && Doc.GetElement(new ElementId(id)) is GraphicsStyle gs) return gs;
            var wasLoading = Doc.Loading;
            Doc.Loading = true; // the style belongs to the category, not to the transaction
            try
            {
                gs = Doc.AddElement(new GraphicsStyle { StyleType = t, StyleCategoryId = IdValue, ElementName = Name });
                gs.CategoryIdValue = IdValue;
            }
            finally { Doc.Loading = wasLoading; }
            if (t == GraphicsStyleType.Projection) ProjectionStyleId = gs.IdValue; else CutStyleId = gs.IdValue;
            return gs;
        }
    }

    public partial class CategoryNameMap : IEnumerable
    {
        private readonly List<Category> _items;
        internal CategoryNameMap(IEnumerable<Category> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(string name) => _items.Any(c => c.Name == name);
        public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Categories : IEnumerable
    {
        private readonly Document _doc;
        internal Categories(Document doc) { _doc = doc; }

        public Category get_Item(BuiltInCategory bic) => Category.GetCategory(_doc, bic);

        public Category NewSubcategory(Category parent, string name)
        {
            _doc.RequireTransaction();
            if (parent.ParentId != -1) throw new Autodesk.Revit.Exceptions.ArgumentException("A sub-category cannot have sub-categories.");
            if (parent.SubCategories.Contains(name)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The sub-category \"{name}\" exists already.");
            var c = new Category { IdValue = _doc.NextId++, CategoryName = name, ParentId = parent.IdValue, Type = parent.CategoryType, Doc = _doc };
            _doc.Categories.All.Add(c);
            return c;
        }

        /// <summary>
        /// Lists only the top-level categories that a lookup has already made in this document,
        /// unlike Revit, where the table holds every category from the start.
        /// </summary>
        public IEnumerator GetEnumerator() => _doc.Categories.All.Where(c => c.ParentId == -1).Select(c => { c.Doc = _doc; return c; }).GetEnumerator();
    }

    public partial class Settings
    {
        private readonly Document _doc;
        internal Settings(Document doc) { _doc = doc; }
        public Categories Categories => new Categories(_doc);
    }

    public partial class GraphicsStyle : Element
    {
        internal GraphicsStyleType StyleType;
        internal long StyleCategoryId;
        public GraphicsStyleType GraphicsStyleType => StyleType;
        public Category GraphicsStyleCategory => Category.GetCategory(Doc, new ElementId(StyleCategoryId));
        internal override bool NameMustBeUnique => false;
    }
}
