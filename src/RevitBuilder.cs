/*
 * Builds or updates a Revit model from a parsed exchange package, converting its millimetre values
 * to Revit's internal feet. The constructor indexes elements that already carry a uid in
 * extensible storage, and the Ensure methods look uids up through FindTagged, so a re-import edits
 * or replaces those elements instead of adding copies. BuildOrUpdate calls PrepareFamilies, then
 * runs element groups in a set order, mostly each in its own transaction, because later groups
 * read id maps filled by earlier ones: levels and types before walls, walls before openings, views
 * before sheets. Per-element failures are caught by Each and written to Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace Qualeza.RevitAddin
{
    /// <summary>
    /// Dựng mô hình Revit từ gói .qualeza.
    /// Dùng ID gốc của QUALEZA làm khoá để cập nhật model hiện có, không tạo lại.
    /// </summary>
    public sealed partial class RevitBuilder
    {
        /// <summary>
        /// Revit stores lengths in feet, so every millimetre value from the package passes through
        /// MmToFt or Pt2Mm, and results go back to millimetres by multiplying with this constant;
        /// for example a 3000 mm wall height becomes 3000 / 304.8 ≈ 9.843 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// One millimetre in feet, used as the matching tolerance when dimensions snap to element
        /// faces and when measured dimension gaps are compared with the expected ones.
        /// </summary>
        private const double OneMmFt = 1 / MmPerFoot;
        /// <summary>
        /// Key of the storage schema that holds the uid on each element; GetOrCreateSchema looks it
        /// up before building it, so every builder in a session shares one schema, and elements
        /// tagged under a different key would not be found by IndexExistingElements.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("8D43A950-5E81-4926-9C1B-8E973026B110");
        private const string FieldQualezaId = "QualezaUid";
        /// <summary>
        /// Family name given to the beam family that PrepareFamilies generates when the project has
        /// no matching beam family; it is also in the list of searched beam family names, so a
        /// later import reuses the generated family.
        /// </summary>
        private const string BeamFamily = "QUALEZA Dầm bê tông chữ nhật";
        /// <summary>Độ dài một chấm (nét dài 0) trên giấy, mm.</summary>
        private const double DotMm = 0.2;

        private static double MmToFt(double mm) { return mm / MmPerFoot; }
        /// <summary>
        /// Reads only the first two entries of the array as X and Y in millimetres, so callers must
        /// pass arrays of at least two numbers; the height comes separately and defaults to zero,
        /// which puts 2D drawing points and plan loops in the z = 0 plane.
        /// </summary>
        private static XYZ Pt2Mm(double[] xyMm, double zMm = 0) { return new XYZ(MmToFt(xyMm[0]), MmToFt(xyMm[1]), MmToFt(zMm)); }

        private readonly Document _doc;
        private readonly Schema _schema;
        /// <summary>
        /// Null until NoTitleViewportType first runs; after that it caches either the found or
        /// created viewport type id or InvalidElementId, so the search and duplication happen at
        /// most once per builder.
        /// </summary>
        private ElementId _noTitleType;

        /// <summary>Đường dẫn gói đang dựng; ảnh vật liệu nằm trong thư mục "&lt;tên gói&gt;-textures" bên cạnh.</summary>
        public string PackagePath { get; set; }
        /// <summary>
        /// Maps every stored uid to its element for the whole document: filled from storage by
        /// IndexExistingElements in the constructor and updated by TagElement as elements are
        /// created, so FindTagged also sees elements made earlier in the same run. Keys ignore
        /// case, and a uid shared by several elements keeps only the last one indexed.
        /// </summary>
        private readonly Dictionary<string, ElementId> _existingByUid = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike _existingByUid, this map and the other per-kind maps below hold only what the
        /// current BuildOrUpdate call produced, and later groups read them: walls look up wall
        /// types, openings look up walls, sheets look up views. An element that failed in its group
        /// is absent here, so its dependents are skipped or fall back to defaults.
        /// </summary>
        private readonly Dictionary<string, ElementId> _levelsByUid = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ElementId> _materialsByUid = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ElementId> _wallTypesByUid = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ElementId> _floorTypesByUid = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ElementId> _wallsByUid = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ElementId> _viewsByUid = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Log { get; } = new();
        /// <summary>
        /// Every opening placed in this run with its host wall and package data; CheckOpenings
        /// walks the whole list after each group commit, so an opening that stops cutting its wall
        /// because of a later group is reported under that group's name.
        /// </summary>
        private readonly List<(ElementId Opening, ElementId Wall, RevitOpening Spec)> _openingChecks = new();
        /// <summary>
        /// Package material id to cleaned material name, filled by PrepareFamilies; BeamKey appends
        /// this name so beams of equal size but different material get separate types.
        /// </summary>
        private readonly Dictionary<string, string> _materialNames = new();
        /// <summary>
        /// Title block name to the symbol FamilyFactory produced for it; EnsureSheet prefers this
        /// over searching the project.
        /// </summary>
        private readonly Dictionary<string, ElementId> _titleBlocks = new();
        /// <summary>
        /// Family type key, as built by ColumnKey, BeamKey or FixtureKey, to the symbol prepared
        /// for it; elements whose key has no entry are skipped by their Ensure method.
        /// </summary>
        private readonly Dictionary<string, FamilySymbol> _symbols = new();
        /// <summary>
        /// Transform from drawing coordinates to model coordinates for the view being annotated;
        /// PopulateAnnotations sets it from _viewDraw before drawing and resets it to identity in
        /// its finally block, and D, Arrowhead, MakeDimension and the arc code all read it, so it
        /// only has meaning during DrawAnnotations.
        /// </summary>
        private Transform _draw = Transform.Identity;
        /// <summary>
        /// Section view id to the frame computed by SectionFrame; plans, drafting views and sheets
        /// have no entry and draw with the identity transform.
        /// </summary>
        private readonly Dictionary<ElementId, Transform> _viewDraw = new();
        /// <summary>
        /// Pattern key built in RegionTypeFor to the filled region type made or found for it, so
        /// equal patterns reuse one type within the run.
        /// </summary>
        private readonly Dictionary<string, FilledRegionType> _regionTypes = new();
        /// <summary>
        /// Text type name to id, so each font, weight and size combination is looked up and
        /// configured once per run.
        /// </summary>
        private readonly Dictionary<string, ElementId> _textTypes = new();
        /// <summary>
        /// Every dimension created, whether bound to element faces or to free points.
        /// </summary>
        public List<ElementId> MadeDims { get; } = new();
        /// <summary>Các đích bám dim theo từng view.</summary>
        private readonly Dictionary<ElementId, List<DimTarget>> _dimTargets = new();

        /// <summary>
        /// The schema has to exist before indexing, because RegisterIfTagged reads each element's
        /// entity through it.
        /// </summary>
        public RevitBuilder(Document doc)
        {
            _doc = doc;
            _schema = GetOrCreateSchema();
            IndexExistingElements();
        }

        /// <summary>Tất cả đã có trong tài liệu, đã import hoặc đã tạo trong lượt này.</summary>
        public IEnumerable<ElementId> Imported => _existingByUid.Values;

        /// <summary>
        /// Runs the groups in dependency order and counts only elements whose Ensure method
        /// returned a valid id; wall and floor types are built but not counted. The returned
        /// summary and Log are the whole report, since per-element exceptions never reach the
        /// caller.
        /// </summary>
        public RevitImportSummary BuildOrUpdate(RevitPackage pkg)
        {
            var summary = new RevitImportSummary();
            // Runs before any group because it commits its own transaction for reused family types
            // and then runs family creation from templates after that transaction has closed,
            // outside any open transaction.
            PrepareFamilies(pkg);

            // Mỗi nhóm chạy trong giao dịch riêng; lỗi một cấu kiện không làm hỏng cả nhóm.
            Group("Thông tin dự án, tầng, trục, vật liệu, loại", () =>
            {
                // Not wrapped in Each, so an exception here leaves the group body, and
                // BuildOrUpdate, before Commit is reached.
                UpdateProjectInfo(pkg.ProjectInfo);
                // Levels come first because every later ResolveLevelId call reads _levelsByUid,
                // and a level that fails here makes its elements fall back to another level.
                foreach (var lvl in pkg.Levels)
                    Each($"Tầng {lvl.Name}", () => { _levelsByUid[lvl.Id] = EnsureLevel(lvl); summary.Levels++; });
                foreach (var g in pkg.Grids)
                    Each($"Trục {g.Label}", () => { EnsureGrid(g); summary.Grids++; });
                // Materials precede the wall and floor types because ApplyCompoundLayers resolves
                // each layer's material through _materialsByUid; an unresolved material leaves the
                // layer with no material.
                foreach (var bm in pkg.BuildingMaterials)
                    Each($"Vật liệu {bm.Name}", () => { _materialsByUid[bm.Id] = EnsureMaterial(bm); summary.Materials++; });
                foreach (var wt in pkg.WallTypes)
                    Each($"Loại tường {wt.Name}", () => _wallTypesByUid[wt.Id] = EnsureWallType(wt));
                foreach (var ft in pkg.FloorTypes)
                    Each($"Loại sàn {ft.Name}", () => _floorTypesByUid[ft.Id] = EnsureFloorType(ft));
            });
            Group("Tường", () =>
            {
                foreach (var w in pkg.Walls)
                    Each($"Tường {w.Id}", () =>
                    {
                        // EnsureWall returns the wall id in every path that does not throw, so
                        // this check only guards the map against an invalid id; a wall that throws
                        // is absent from _wallsByUid and its openings are skipped.
                        var id = EnsureWall(w);
                        if (id != ElementId.InvalidElementId) { _wallsByUid[w.Id] = id; summary.Walls++; }
                    });
            });
            // Cửa đặt sau toàn bộ tường: Revit chỉ chấp nhận cửa trên bề mặt tường thật,
            // nên mỗi cửa phải tra lại elementId tường Revit đã dựng.
            Group("Cửa đi, cửa sổ", () =>
            {
                foreach (var o in pkg.Openings)
                    Each($"Cửa {o.Id}", () =>
                    {
                        // EnsureOpening returns InvalidElementId when the host wall was not built
                        // in this run or no door or window family is available, which is what this
                        // log line records.
                        if (EnsureOpening(o, pkg.OpeningTypes) != ElementId.InvalidElementId) summary.Openings++;
                        else Log.Add($"  bỏ qua cửa {o.Id}: không có tường chủ hoặc family cửa");
                    });
            });
            Group("Sàn, mái", () =>
            {
                // Floors and roofs are deleted and recreated on every import rather than edited,
                // so their element ids change between runs while their uids stay the same.
                foreach (var f in pkg.Floors)
                    Each($"Sàn {f.Id}", () => { if (EnsureFloor(f) != ElementId.InvalidElementId) summary.Floors++; });
                foreach (var r in pkg.Roofs)
                    Each($"Mái {r.Id}", () => { if (EnsureRoof(r) != ElementId.InvalidElementId) summary.Roofs++; });
            });
            Group("Cột, dầm", () =>
            {
                foreach (var c in pkg.Columns)
                    Each($"Cột {c.Id}", () => { if (EnsureColumn(c) != ElementId.InvalidElementId) summary.Columns++; });
                foreach (var b in pkg.Beams)
                    Each($"Dầm {b.Id}", () => { if (EnsureBeam(b) != ElementId.InvalidElementId) summary.Beams++; });
            });
            // Runs outside Group because EnsureStair manages its own transactions and
            // StairsEditScope; each stair is still wrapped in Each, but no CheckOpenings pass
            // follows it.
            foreach (var st in pkg.Stairs)
                Each($"Cầu thang {st.Id}", () => { if (EnsureStair(st) != ElementId.InvalidElementId) summary.Stairs++; });
            Group("Lan can, thiết bị, phòng", () =>
            {
                foreach (var rl in pkg.Railings)
                    Each($"Lan can {rl.Id}", () => { if (EnsureRailing(rl) != ElementId.InvalidElementId) summary.Railings++; });
                foreach (var ce in pkg.Ceilings)
                    Each($"Trần {ce.Id}", () => { if (EnsureCeiling(ce) != ElementId.InvalidElementId) summary.Ceilings++; });
                foreach (var fx in pkg.Fixtures)
                    Each($"Thiết bị {fx.Name}", () => { if (EnsureFixture(fx) != ElementId.InvalidElementId) summary.Fixtures++; });
            });
            Group("Khối 3D", () =>
            {
                foreach (var sh in pkg.Shapes)
                    Each($"Khối 3D {sh.Name}", () => { if (EnsureShape(sh) != ElementId.InvalidElementId) summary.Shapes++; });
            });
            Group("View, bản vẽ 2D", () =>
            {
                // A view that fails here is absent from _viewsByUid, so EnsureSheet later skips
                // every viewport that refers to it.
                foreach (var rv in pkg.Views)
                    Each($"View {rv.Name}", () =>
                    {
                        var id = EnsureViewAndAnnotations(rv);
                        if (id != ElementId.InvalidElementId) { _viewsByUid[rv.Id] = id; summary.Views++; }
                    });
                // Sau khi mọi view đã dựng: ẩn ký hiệu mặt cắt trong các mặt cắt.
                Each("Ẩn ký hiệu mặt cắt trong mặt đứng", HideSectionMarksInSections);
            });
            // Rooms come after views so TagRoomInPlans also finds the floor plans created in the
            // previous group.
            Group("Phòng", () =>
            {
                foreach (var rm in pkg.Rooms)
                    Each($"Phòng {rm.Number}", () =>
                    {
                        if (EnsureRoom(rm) != ElementId.InvalidElementId) summary.Rooms++;
                    });
            });
            // Sheets come last because they need both the prepared title blocks and the view ids
            // recorded in _viewsByUid during this run.
            Group("Sheet", () =>
            {
                foreach (var sh in pkg.Sheets)
                    Each($"Sheet {sh.Code}", () => { if (EnsureSheet(sh) != ElementId.InvalidElementId) summary.Sheets++; });
            });
            return summary;
        }

        /// <summary>
        /// Wraps one group in a transaction whose failures preprocessor is QuietFailures bound to
        /// Log, with ClearAfterRollback set. CheckOpenings runs after Commit whatever the status,
        /// over every opening recorded so far, and a status other than Committed is only logged, so
        /// later groups still run.
        /// </summary>
        private void Group(string name, Action body)
        {
            using var t = new Transaction(_doc, $"QUALEZA: {name}");
            var opt = t.GetFailureHandlingOptions();
            opt.SetFailuresPreprocessor(new QuietFailures(Log));
            opt.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(opt);
            t.Start();
            body();
            var status = t.Commit();
            CheckOpenings(name);
            if (status != TransactionStatus.Committed)
                Log.Add($"LỖI: nhóm \"{name}\" không ghi được ({status})");
        }

        /// <summary>Một cấu kiện lỗi không kéo rụng cả nhóm.</summary>
        private void Each(string what, Action body)
        {
            // Catches every exception and logs its message, but rolls nothing back, so changes the
            // body made before throwing stay in the group transaction and are committed with it.
            try { body(); }
            catch (Exception e) { Log.Add($"LỖI {what}: {e.Message}"); }
        }

        // ================= Định danh bằng Extensible Storage =================

        private static Schema GetOrCreateSchema()
        {
            // Reuses the schema when it is already registered, so repeated builders and imports
            // share one definition.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;
            var b = new SchemaBuilder(SchemaGuid);
            // Public read and write access let any add-in read or write the uid field.
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetSchemaName("QualezaExchangeIdentity");
            b.AddSimpleField(FieldQualezaId, typeof(string));
            return b.Finish();
        }

        /// <summary>
        /// Scans instances and element types separately because uids are stored on both: levels,
        /// walls, views and materials are not element types, while wall and floor types are.
        /// Annotation elements stamped by PopulateAnnotations are indexed too, and since all of
        /// them in one view share a single "2d:" uid, the map ends up pointing at just one of them.
        /// </summary>
        private void IndexExistingElements()
        {
            foreach (var el in new FilteredElementCollector(_doc).WhereElementIsNotElementType()) RegisterIfTagged(el);
            foreach (var el in new FilteredElementCollector(_doc).WhereElementIsElementType()) RegisterIfTagged(el);
        }

        private void RegisterIfTagged(Element el)
        {
            // Elements never tagged return an invalid entity and are skipped; an empty uid is
            // ignored, and when two elements carry the same uid the one scanned later wins.
            var ent = el.GetEntity(_schema);
            if (ent == null || !ent.IsValid()) return;
            var uid = ent.Get<string>(FieldQualezaId);
            if (!string.IsNullOrEmpty(uid)) _existingByUid[uid] = el.Id;
        }

        private void TagElement(Element el, string qualezaUid)
        {
            // Replaces any entity of this schema already on the element and records the id at
            // once, so a FindTagged later in the same run returns this element. Callers must be
            // inside an open transaction because SetEntity changes the document.
            var ent = new Entity(_schema);
            ent.Set(FieldQualezaId, qualezaUid);
            el.SetEntity(ent);
            _existingByUid[qualezaUid] = el.Id;
        }

        private T FindTagged<T>(string qualezaUid) where T : Element
        {
            // Returns null when the uid is unknown, when the stored element no longer exists, or
            // when it is not of type T, so a stored id of the wrong kind leads the caller to
            // create a new element.
            return _existingByUid.TryGetValue(qualezaUid, out var id) && id != null ? _doc.GetElement(id) as T : null;
        }

        // ================= Thông tin dự án =================

        private void UpdateProjectInfo(RevitProjectInfo info)
        {
            // Only non-blank package values overwrite the project information; blank ones leave
            // the current values in place.
            var pi = _doc.ProjectInformation;
            if (!string.IsNullOrWhiteSpace(info.ProjectName)) pi.Name = info.ProjectName;
            if (!string.IsNullOrWhiteSpace(info.ProjectNumber)) pi.Number = info.ProjectNumber;
            if (!string.IsNullOrWhiteSpace(info.ClientName)) pi.ClientName = info.ClientName;
            if (!string.IsNullOrWhiteSpace(info.ProjectAddress)) pi.Address = info.ProjectAddress;
            if (!string.IsNullOrWhiteSpace(info.Author)) pi.Author = info.Author;
        }

        // ================= Tầng =================

        private ElementId EnsureLevel(RevitLevel lvl)
        {
            // Prefers the level tagged with this uid, then any level within 1e-3 ft (about 0.3 mm)
            // of the target elevation, so a first import adopts existing levels instead of adding
            // duplicates. The found level is moved to the package elevation and tagged; if two
            // package levels share an elevation, both uids map to the same Level, whose stored tag
            // is the second one.
            var elevFt = MmToFt(lvl.ElevationMm);
            var level = FindTagged<Level>(lvl.Id)
                     ?? new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault(l => Math.Abs(l.Elevation - elevFt) < 1e-3);
            if (level == null)
                level = Level.Create(_doc, elevFt);
            else level.Elevation = elevFt;
            TrySetName(level, lvl.Name);
            TagElement(level, lvl.Id);
            return level.Id;
        }

        // ================= Lưới trục =================

        private void EnsureGrid(RevitGrid g)
        {
            // A grid already tagged is left as it is, including its position and name; only new
            // grids are created. Endpoints closer than 1e-3 ft are skipped without creating
            // anything, and new grids lie at z = 0.
            var grid = FindTagged<Grid>(g.Id);
            if (grid != null) return;
            var s = Pt2Mm(g.StartMm);
            var e = Pt2Mm(g.EndMm);
            if (s.DistanceTo(e) < 1e-3) return;
            grid = Grid.Create(_doc, Line.CreateBound(s, e));
            TrySetName(grid, g.Label);
            TagElement(grid, g.Id);
        }

        private ElementId EnsureMaterial(RevitBuildingMaterial bm)
        {
            // Ids already carrying any uid are excluded from name matching, so a first import
            // adopts only an untagged material of the same name and two package materials never
            // bind to one element. A new material gets a unique name: if "Brick" and "Brick (2)"
            // exist, it becomes "Brick (3)".
            var owned = new HashSet<ElementId>(_existingByUid.Values);
            var all = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            var mat = FindTagged<Material>(bm.Id)
                   ?? all.FirstOrDefault(m => !owned.Contains(m.Id) && string.Equals(m.Name, bm.Name, StringComparison.OrdinalIgnoreCase));
            if (mat == null)
            {
                var name = bm.Name;
                var n = 2;
                while (all.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                    name = $"{bm.Name} ({n++})";
                var id = Material.Create(_doc, name);
                mat = (Material)_doc.GetElement(id);
            }
            // Colour is applied only when exactly three components are given, each clamped to
            // 0–255; transparency is truncated to an integer and clamped to 0–100, so 150 becomes
            // 100.
            if (bm.ColorRgb.Length == 3)
                mat.Color = new Color((byte)Math.Clamp(bm.ColorRgb[0], 0, 255), (byte)Math.Clamp(bm.ColorRgb[1], 0, 255), (byte)Math.Clamp(bm.ColorRgb[2], 0, 255));
            mat.Transparency = Math.Clamp((int)bm.TransparencyPct, 0, 100);
            mat.MaterialClass = bm.RevitMaterialClass;
            TagElement(mat, bm.Id);
            // Ảnh hỏng chỉ hỏng vật liệu đó, khai báo và màu vẫn giữ.
            Each($"Ảnh vật liệu {bm.Name}", () => ApplyTexture(mat, bm));
            return mat.Id;
        }

        /// <summary>Ảnh vật liệu: asset bitmap trong tài sản ngoại hình, liên kết bằng đường dẫn tới file.</summary>
        private void ApplyTexture(Material mat, RevitBuildingMaterial bm)
        {
            // Needs both a texture file name and the package path; the image is looked for beside
            // the package, so package dir/house.qualeza with TextureFile brick.jpg gives
            // dir/house-textures/brick.jpg.
            if (string.IsNullOrEmpty(bm.TextureFile) || string.IsNullOrEmpty(PackagePath)) return;
            var file = Path.Combine(Path.Combine(
                Path.GetDirectoryName(PackagePath), Path.GetFileNameWithoutExtension(PackagePath) + "-textures"),
                bm.TextureFile);
            // An image that does not exist is logged and the material keeps the colour and
            // transparency already set.
            if (!File.Exists(file)) { Log.Add($"  vật liệu {bm.Name}: không thấy ảnh {file}"); return; }

            // Mỗi vật liệu một asset ngoại hình riêng, tìm theo tên, chưa có thì chép từ asset Generic của dự án.
            var name = Clean("QUALEZA " + bm.Name);
            // Each material gets its own appearance asset named after it and passed through Clean;
            // an asset with that exact name is reused and edited again, so repeated imports do not
            // pile up copies.
            var existing = new FilteredElementCollector(_doc).OfClass(typeof(AppearanceAssetElement))
                .Cast<AppearanceAssetElement>().ToList();
            var asset = existing.FirstOrDefault(a => a.Name == name);
            // When no asset has this name, the first asset in collector order with a diffuse
            // property is duplicated under it, whatever its own name; without any, the texture
            // step ends and the material keeps its colour.
            if (asset == null)
            {
                // Asset chép phải có thuộc tính "generic_diffuse" để gắn bitmap.
                var copy = existing.FirstOrDefault(a =>
                    a.GetRenderingAsset()?.FindByName("generic_diffuse") != null);
                if (copy == null) { Log.Add($"  vật liệu {bm.Name}: dự án không có appearance Generic để chép"); return; }
                asset = copy.Duplicate(name);
            }

            // Assigned only when it differs, so a reused asset does not cause a needless change.
            if (mat.AppearanceAssetId != asset.Id) mat.AppearanceAssetId = asset.Id;

            // The asset is edited through an edit scope, which hands out an editable asset and
            // writes it back on Commit; Cancel leaves the asset untouched when its diffuse
            // property is not a colour array.
            using var scope = new Autodesk.Revit.DB.Visual.AppearanceAssetEditScope(_doc);
            var editable = scope.Start(asset.Id);
            var diffuse = editable.FindByName("generic_diffuse") as Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d;
            if (diffuse == null) { scope.Cancel(); return; }
            // When the diffuse colour has no connected asset yet, a unified bitmap is connected;
            // an existing connection, possibly inherited from the copied template, is reused and
            // its image path overwritten with the full file path.
            if (diffuse.NumberOfConnectedProperties == 0) diffuse.AddConnectedAsset("UnifiedBitmapSchema");
            var bitmap = diffuse.GetSingleConnectedAsset();
            if (bitmap?.FindByName(Autodesk.Revit.DB.Visual.UnifiedBitmap.UnifiedbitmapBitmap)
                is Autodesk.Revit.DB.Visual.AssetPropertyString path) path.Value = file;
            // Uses the package's real-world image size when it has two positive numbers, otherwise
            // 1000 × 1000 mm; a 500 × 250 mm size sets the bitmap's real-world scale to 500 mm in
            // X and 250 mm in Y.
            var mm = bm.TextureSizeMm is { Length: 2 } sz && sz[0] > 0 && sz[1] > 0 ? sz : new double[] { 1000, 1000 };
            SetDistance(bitmap, Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureRealWorldScaleX, mm[0]);
            SetDistance(bitmap, Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureRealWorldScaleY, mm[1]);
            scope.Commit(true);
        }

        /// <summary>
        /// Converts millimetres into whatever unit the distance property itself uses; a null asset
        /// or a property of another kind is skipped silently.
        /// </summary>
        private static void SetDistance(Autodesk.Revit.DB.Visual.Asset asset, string prop, double mm)
        {
            if (asset?.FindByName(prop) is not Autodesk.Revit.DB.Visual.AssetPropertyDistance d) return;
            d.Value = UnitUtils.Convert(mm, UnitTypeId.Millimeters, d.GetUnitTypeId());
        }

        /// <summary>Khối 3D: mặt đa giác dựng bằng TessellatedShapeBuilder, mỗi mặt mang vật liệu của nhóm mặt.</summary>
        private ElementId EnsureShape(RevitShape sh)
        {
            // Builds one DirectShape from the package mesh: vertex arrays are read as x, y, z
            // millimetres, and with target Solid and fallback Salvage the builder still returns
            // geometry when the faces do not close into a solid.
            var verts = sh.VerticesMm.Select(v => new XYZ(MmToFt(v[0]), MmToFt(v[1]), MmToFt(v[2]))).ToList();
            var tsb = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.Solid,
                Fallback = TessellatedShapeBuilderFallback.Salvage,
                GraphicsStyleId = ElementId.InvalidElementId,
            };
            tsb.OpenConnectedFaceSet(false);
            int faces = 0;
            foreach (var g in sh.Faces)
            {
                // A face group whose material is unknown gets InvalidElementId, meaning no
                // material on those faces.
                var material = _materialsByUid.TryGetValue(g.MaterialId, out var matId) && matId != null
                    ? matId : ElementId.InvalidElementId;
                foreach (var poly in g.Polygons)
                {
                    // Bỏ đỉnh trùng liên tiếp để không có cạnh dài 0.
                    var pts = new List<XYZ>();
                    foreach (var i in poly)
                    {
                        // Out-of-range indices are dropped silently, as are consecutive repeats,
                        // and a closing point equal to the first is removed; for polygon indices
                        // 0, 1, 1, 2, 0 only three points remain. Polygons left with fewer than
                        // three points are skipped.
                        if (i < 0 || i >= verts.Count) continue;
                        if (pts.Count == 0 || !pts[pts.Count - 1].IsAlmostEqualTo(verts[i])) pts.Add(verts[i]);
                    }
                    if (pts.Count > 1 && pts[0].IsAlmostEqualTo(pts[pts.Count - 1])) pts.RemoveAt(pts.Count - 1);
                    if (pts.Count < 3) continue;
                    tsb.AddFace(new TessellatedFace(pts, material));
                    faces++;
                }
            }
            tsb.CloseConnectedFaceSet();
            // With no usable face nothing changes, so an existing DirectShape for this uid keeps
            // its previous geometry.
            if (faces == 0) return ElementId.InvalidElementId;
            tsb.Build();
            var result = tsb.GetBuildResult();
            // DirectShape đã có thì thay hình, chưa có thì tạo mới trong Generic Model.
            var ds = FindTagged<DirectShape>(sh.Id)
                  ?? DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            // ApplicationId and ApplicationDataId record the source on the shape itself; lookups
            // still go through the uid that TagElement stores below.
            ds.ApplicationId = "QUALEZA";
            ds.ApplicationDataId = sh.Id;
            ds.SetShape(result.GetGeometricalObjects());
            // Blank names fall back to a constant label, and a non-blank Tag is written to the
            // instance Comments parameter.
            ds.SetName(string.IsNullOrWhiteSpace(sh.Name) ? "QUALEZA khối 3D" : sh.Name);
            if (!string.IsNullOrWhiteSpace(sh.Tag))
                ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(sh.Tag);
            TagElement(ds, sh.Id);
            // Outcomes other than Solid, such as mesh output from the salvage fallback, are logged
            // with the face count, but the shape is kept.
            if (result.Outcome != TessellatedShapeBuilderOutcome.Solid)
                Log.Add($"  khối 3D {sh.Name}: {faces} mặt, dựng dạng {result.Outcome}");
            return ds.Id;
        }

        // ================= Loại tường, loại sàn =================

        private ElementId EnsureWallType(RevitCompoundType wt)
        {
            // Looks up the tagged type, then a Basic wall type of the same name ignoring case, and
            // only then duplicates the first Basic type in the document; with no Basic type at
            // all, First throws and Each logs it. The layers are rewritten on every import, so
            // edits made to the type in Revit are replaced.
            var type = FindTagged<WallType>(wt.Id)
                    ?? new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>()
                        .FirstOrDefault(t => t.Kind == WallKind.Basic && string.Equals(t.Name, wt.Name, StringComparison.OrdinalIgnoreCase));
            if (type == null)
                type = (WallType)new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>()
                    .First(t => t.Kind == WallKind.Basic).Duplicate(wt.Name);
            ApplyCompoundLayers(type, wt);
            TagElement(type, wt.Id);
            return type.Id;
        }

        private ElementId EnsureFloorType(RevitCompoundType ft)
        {
            // Same order as EnsureWallType but for floor types, skipping foundation slabs; the
            // duplication template is the document's default floor type when it is in that list,
            // otherwise the first non-foundation type.
            var type = FindTagged<FloorType>(ft.Id)
                    ?? new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                        .FirstOrDefault(t => !t.IsFoundationSlab && string.Equals(t.Name, ft.Name, StringComparison.OrdinalIgnoreCase));
            if (type == null)
            {
                var floors = new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                    .Where(t => !t.IsFoundationSlab).ToList();
                var template = floors.FirstOrDefault(t => t.Id == Floor.GetDefaultFloorType(_doc, false)) ?? floors.First();
                type = (FloorType)template.Duplicate(ft.Name);
            }
            ApplyCompoundLayers(type, ft);
            TagElement(type, ft.Id);
            return type.Id;
        }

        private void ApplyCompoundLayers(HostObjAttributes hostType, RevitCompoundType spec)
        {
            // With no layers in the package the type keeps its current layers, which for a freshly
            // duplicated type are those of its template; a type without a compound structure is
            // left unchanged.
            if (spec.Layers.Count == 0) return;
            var cs = hostType.GetCompoundStructure();
            if (cs == null) return;
            var layers = new List<CompoundStructureLayer>();
            foreach (var l in spec.Layers)
            {
                // Unknown function names, including "Structure" itself, map to Structure.
                var fn = l.Function switch
                {
                    "Substrate" => MaterialFunctionAssignment.Substrate,
                    "ThermalAirLayer" => MaterialFunctionAssignment.Insulation,
                    "MembraneLayer" => MaterialFunctionAssignment.Membrane,
                    "Finish1" => MaterialFunctionAssignment.Finish1,
                    "Finish2" => MaterialFunctionAssignment.Finish2,
                    _ => MaterialFunctionAssignment.Structure,
                };
                // Membrane layers get zero thickness; every other layer is at least Revit's
                // minimum layer thickness, so a 0 mm finish in the package is widened to that
                // minimum.
                var thickness = fn == MaterialFunctionAssignment.Membrane
                    ? 0 : Math.Max(MmToFt(l.ThicknessMm), CompoundStructure.GetMinimumLayerThickness());
                var material = _materialsByUid.TryGetValue(l.MaterialId, out var matId) && matId != null
                    ? matId : ElementId.InvalidElementId;
                layers.Add(new CompoundStructureLayer(thickness, fn, material));
            }
            cs.SetLayers(layers);
            // The core spans from the first to the last layer flagged IsCore; layers before it are
            // set as interior shell layers and those after it as exterior ones. For five layers
            // with cores at indexes 1 to 3, both counts are 1. Without any core flag, the first
            // Structure layer, or layer 0 when there is none, becomes a one-layer core.
            var first = spec.Layers.FindIndex(l => l.IsCore);
            var last = spec.Layers.FindLastIndex(l => l.IsCore);
            if (first < 0)
            {
                first = Math.Max(0, spec.Layers.FindIndex(l => l.Function == "Structure"));
                last = first;
            }
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, first);
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layers.Count - 1 - last);
            // The structural material is the first Structure layer inside the core range,
            // otherwise the first core layer.
            var structure = spec.Layers.FindIndex(first, last - first + 1, l => l.Function == "Structure");
            cs.StructuralMaterialIndex = structure >= 0 ? structure : first;
            // Validation errors are only logged; the structure is still written to the type
            // afterwards.
            if (!cs.IsValid(_doc, out IDictionary<int, CompoundStructureError> errors, out IDictionary<int, int> _))
                Log.Add($"  loại \"{spec.Name}\" chưa hợp lệ: " + string.Join(", ", errors.Select(e => $"lớp {e.Key}: {e.Value}")));
            hostType.SetCompoundStructure(cs);
        }

        // ================= Tường, cửa =================

        private ElementId EnsureWall(RevitWall w)
        {
            // The level falls back through ResolveLevelId and the type to the document's default
            // wall type when the package type was not built. The curve is placed at the level
            // elevation, which is why the elevation is converted back to millimetres for
            // BuildCurve2d, and the height is at least 100 mm.
            var levelId = ResolveLevelId(w.LevelId);
            var typeId = _wallTypesByUid.TryGetValue(w.WallTypeId, out var t) && t != null
                ? t : _doc.GetDefaultElementTypeId(ElementTypeGroup.WallType);
            var levelElev = _doc.GetElement(levelId) is Level level ? level.Elevation : 0;
            var curve = BuildCurve2d(w.StartMm, w.EndMm, w.Bulge, levelElev * MmPerFoot);
            var height = Math.Max(MmToFt(w.UnconnectedHeightMm), MmToFt(100));
            var baseOffset = MmToFt(w.BaseOffsetMm);
            // An existing wall is edited in place so its id stays the same; with no top level its
            // top constraint is cleared and the unconnected height is written when that parameter
            // is writable.
            var wall = FindTagged<Wall>(w.Id);
            if (wall == null)
                wall = Wall.Create(_doc, curve, typeId, levelId, height, baseOffset, w.Flipped, w.Structural);
            else
            {
                wall.WallType = (WallType)_doc.GetElement(typeId);
                if (wall.Location is LocationCurve lc) lc.Curve = curve;
                wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.Set(levelId);
                wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.Set(baseOffset);
                if (string.IsNullOrEmpty(w.TopLevelId))
                {
                    wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(ElementId.InvalidElementId);
                    var h = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (h != null && !h.IsReadOnly) h.Set(height);
                }
            }
            // The top constraint is applied only when the top level was built in this run; an
            // unknown top uid leaves the wall unconnected at the computed height, with no fallback
            // level.
            if (!string.IsNullOrEmpty(w.TopLevelId) && _levelsByUid.TryGetValue(w.TopLevelId, out var topId) && topId != null)
            {
                wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(topId);
                wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(MmToFt(w.TopOffsetMm));
            }
            TagElement(wall, w.Id);
            return wall.Id;
        }

        private ElementId EnsureOpening(RevitOpening o, List<RevitOpeningType> openingTypes)
        {
            // The host must be a wall built in this run; openings whose wall failed or was not in
            // the package return InvalidElementId.
            if (!_wallsByUid.TryGetValue(o.HostWallId, out var wallId) || wallId == null) return ElementId.InvalidElementId;
            if (_doc.GetElement(wallId) is not Wall wall) return ElementId.InvalidElementId;
            var levelId = ResolveLevelId(o.LevelId);
            var level = (Level)_doc.GetElement(levelId);
            // Any category other than OST_Windows is placed as a door.
            var bic = o.RevitCategory == "OST_Windows" ? BuiltInCategory.OST_Windows : BuiltInCategory.OST_Doors;
            var symbol = EnsureOpeningSymbol(bic, o.TypeId, o.WidthMm, o.HeightMm, openingTypes);
            if (symbol == null) return ElementId.InvalidElementId;
            // A symbol must be active before instances of it can be placed.
            if (!symbol.IsActive) symbol.Activate();
            // The location is a full 3D point in millimetres; an existing instance keeps its id
            // and gets the new type and point, while a new one is hosted on the wall at the
            // resolved level.
            var loc = new XYZ(MmToFt(o.LocationMm[0]), MmToFt(o.LocationMm[1]), MmToFt(o.LocationMm[2]));
            var inst = FindTagged<FamilyInstance>(o.Id);
            if (inst == null)
                inst = _doc.Create.NewFamilyInstance(loc, symbol, wall, level, StructuralType.NonStructural);
            else
            {
                inst.Symbol = symbol;
                if (inst.Location is LocationPoint lp) lp.Point = loc;
            }
            if (wall.Location is LocationCurve wallCurve)
            {
                // Measures how far the point lies from the wall curve after moving it to the
                // curve's height and logs offsets above 1 mm; a point 35 mm off the centreline
                // logs 35 mm. The opening is placed either way.
                var off = wallCurve.Curve.Distance(new XYZ(loc.X, loc.Y, wallCurve.Curve.GetEndPoint(0).Z)) * MmPerFoot;
                if (off > 1) Log.Add($"  cửa {o.Id}: điểm đặt lệch tâm tường {off:0} mm");
            }
            inst.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(MmToFt(o.SillHeightMm));
            // Flip state is compared first because flipHand and flipFacing toggle, so calling them
            // unconditionally would undo a state that already matches.
            if (inst.HandFlipped != o.HandFlipped) inst.flipHand();
            if (inst.FacingFlipped != o.FacingFlipped) inst.flipFacing();
            TagElement(inst, o.Id);
            // Regenerating lets FindInserts see the new instance; if it still does not cut the
            // wall, Replace deletes and recreates it once and the outcome is logged either way.
            _doc.Regenerate();
            if (!Cuts(wall, inst.Id))
            {
                Log.Add($"  cửa {o.Id}: vừa đặt xong đã không đục tường {wall.Id}");
                inst = Replace(inst, wall, o) ?? inst;
                Log.Add("    đặt lại ngay: " + (Cuts(wall, inst.Id) ? "CÓ đục" : "vẫn không đục"));
            }
            // Recorded even when the opening does not cut, so CheckOpenings keeps reporting it
            // after every later group.
            _openingChecks.Add((inst.Id, wall.Id, o));
            return inst.Id;
        }

        private static bool Cuts(Wall wall, ElementId opening)
        {
            // Asks the wall for its inserts with every include flag set and checks whether the
            // opening is among them.
            return wall.FindInserts(true, true, true, true).Contains(opening);
        }

        /// <summary>Xoá cửa rồi đặt lại đúng chỗ, đúng loại, đúng chiều lật.</summary>
        private FamilyInstance Replace(FamilyInstance inst, Wall hostWall, RevitOpening o)
        {
            // Returns null, leaving the caller with the old instance, when the instance has no
            // point location or level. Point, type and flip state are read before Delete because
            // the instance is gone afterwards; the flips are the instance's own, which
            // EnsureOpening has already matched to the package. TagElement then moves the uid onto
            // the new id.
            if (inst.Location is not LocationPoint lp || _doc.GetElement(inst.LevelId) is not Level level) return null;
            var point = lp.Point;
            var symbol = inst.Symbol;
            var hand = inst.HandFlipped;
            var facing = inst.FacingFlipped;
            _doc.Delete(inst.Id);
            var fresh = _doc.Create.NewFamilyInstance(point, symbol, hostWall, level, StructuralType.NonStructural);
            fresh.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(MmToFt(o.SillHeightMm));
            if (fresh.HandFlipped != hand) fresh.flipHand();
            if (fresh.FacingFlipped != facing) fresh.flipFacing();
            TagElement(fresh, o.Id);
            _doc.Regenerate();
            return fresh;
        }

        private void CheckOpenings(string after)
        {
            // Only reports: nothing is placed again here, and the check is skipped when the wall
            // no longer exists.
            foreach (var (openingId, wallId, _) in _openingChecks)
            {
                if (_doc.GetElement(wallId) is Wall wall && !wall.FindInserts(true, true, true, true).Contains(openingId))
                    Log.Add($"  sau nhóm \"{after}\": cửa {openingId} không còn đục tường {wallId}");
            }
        }

        private FamilySymbol EnsureOpeningSymbol(BuiltInCategory bic, string typeId, double widthMm, double heightMm, List<RevitOpeningType> openingTypes)
        {
            // The first symbol of the category, of any family, serves as the template, so
            // generated door or window types belong to whichever family the collector returns
            // first; with none in the project the opening cannot be placed.
            var template = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(bic)
                .Cast<FamilySymbol>().FirstOrDefault();
            if (template == null) return null;
            // The type name is the package opening type's name, or else the type id with rounded
            // size, such as "D1 (900x2100)" for a 900 × 2100 mm opening of an unnamed type D1. A
            // symbol of that name in any family of the category is reused.
            var typeName = openingTypes.FirstOrDefault(t => t.Id == typeId)?.Name
                        ?? string.Format("{0} ({1}x{2})", typeId, Math.Round(widthMm), Math.Round(heightMm));
            var symbol = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(bic)
                .Cast<FamilySymbol>().FirstOrDefault(s => string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase));
            if (symbol == null) symbol = (FamilySymbol)template.Duplicate(typeName);
            // Width and height are written on the type each time, so all openings sharing a type
            // name take the size of the last one processed; families without these parameters keep
            // their own size.
            symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.Set(MmToFt(widthMm));
            symbol.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)?.Set(MmToFt(heightMm));
            return symbol;
        }

        // ================= Sàn, mái =================

        private ElementId EnsureFloor(RevitFloor f)
        {
            // Needs at least three outline points; void loops with fewer are dropped.
            if (f.OuterLoopMm.Count < 3) return ElementId.InvalidElementId;
            var levelId = ResolveLevelId(f.LevelId);
            var typeId = _floorTypesByUid.TryGetValue(f.FloorTypeId, out var t) && t != null
                ? t : Floor.GetDefaultFloorType(_doc, false);
            // The old floor is deleted and a new one created from fresh loops at z = 0, so the
            // floor id changes each import; the floor sits on the resolved level with its height
            // above level set from TopOffsetMm.
            var old = FindTagged<Floor>(f.Id);
            if (old != null) _doc.Delete(old.Id);
            var loops = new List<CurveLoop> { BuildClosedLoop(f.OuterLoopMm, 0) };
            foreach (var v in f.VoidLoopsMm.Where(h => h.Count >= 3))
                loops.Add(BuildClosedLoop(v, 0));
            var floor = Floor.Create(_doc, loops, typeId, levelId);
            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(MmToFt(f.TopOffsetMm));
            TagElement(floor, f.Id);
            return floor.Id;
        }

        /// <summary>
        /// Roofs are rebuilt like floors: the tagged roof is deleted and a footprint roof created
        /// at the level elevation. With no roof type in the project, RoofTypeFor returns null and
        /// nothing is created.
        /// </summary>
        private ElementId EnsureRoof(RevitRoof r)
        {
            if (r.OuterLoopMm.Count < 3) return ElementId.InvalidElementId;
            var levelId = ResolveLevelId(r.LevelId);
            var level = (Level)_doc.GetElement(levelId);
            var type = RoofTypeFor(r);
            if (type == null) return ElementId.InvalidElementId;
            var old = FindTagged<FootPrintRoof>(r.Id);
            if (old != null) _doc.Delete(old.Id);
            var loop = BuildClosedLoop(r.OuterLoopMm, level.Elevation * MmPerFoot);
            var overhang = MmToFt(r.EaveOverhangMm);
            // The eave overhang offsets the footprint, and the offset's sign is chosen from the
            // loop's orientation so the result does not depend on whether the points run clockwise
            // or counter-clockwise.
            if (overhang > 1e-6)
            {
                var ccw = loop.IsCounterclockwise(XYZ.BasisZ);
                loop = CurveLoop.CreateViaOffset(loop, ccw ? overhang : -overhang, XYZ.BasisZ);
            }
            var footprint = new CurveArray();
            foreach (Curve c in loop) footprint.Append(c);
            var roof = _doc.Create.NewFootPrintRoof(footprint, level, type, out ModelCurveArray edges);
            var k = 0;
            // Edge k takes EdgeSlopesDeg[k] when present, otherwise the overall slope, in the
            // order the edges are returned; slopes of 0.1° or less make the edge non-sloping. The
            // slope is passed as a tangent, so 30° becomes 0.577.
            foreach (ModelCurve edge in edges)
            {
                var slope = k < r.EdgeSlopesDeg.Count ? r.EdgeSlopesDeg[k] : r.SlopeDeg;
                var defines = slope > 0.1;
                roof.set_DefinesSlope(edge, defines);
                if (defines) roof.set_SlopeAngle(edge, Math.Tan(slope * Math.PI / 180));
                k++;
            }
            // Mái vươn ra thì hạ gốc mái tương ứng để mặt mái vẫn qua mép tường.
            var drop = r.SlopeDeg > 0.1 ? overhang * Math.Tan(r.SlopeDeg * Math.PI / 180) : 0;
            // With a 600 mm overhang and a 30° slope the drop is 600 × 0.577 ≈ 346 mm, subtracted
            // from the package base offset.
            roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.Set(MmToFt(r.BaseOffsetMm) - drop);
            TagElement(roof, r.Id);
            return roof.Id;
        }

        // ================= Family: cột, dầm, thiết bị =================

        private static string Mm(double v) { return Math.Round(v).ToString("0"); }

        /// <summary>
        /// Columns of equal rounded size share one key and so one type; the shape is not part of
        /// the key, so the first column of each group decides between the round and rectangular
        /// families for all of them.
        /// </summary>
        private static string ColumnKey(RevitColumn c) { return "QUALEZA Cột " + Mm(c.WidthMm) + "x" + Mm(c.DepthMm); }

        /// <summary>
        /// Beam keys add the cleaned material name when known, so "QUALEZA Dầm 300x600" plus a
        /// material name and the same size in another material become different types, which
        /// SetBeamMaterial can give different materials.
        /// </summary>
        private string BeamKey(RevitBeam b)
        {
            return "QUALEZA Dầm " + Mm(b.WidthMm) + "x" + Mm(b.HeightMm)
                   + (_materialNames.TryGetValue(b.MaterialId, out var mat) ? " " + mat : "");
        }

        /// <summary>
        /// Replaces each character of the listed set with a hyphen and trims the result; used for
        /// asset names, region type names, sheet numbers and sheet names.
        /// </summary>
        private static string Clean(string name)
        {
            return new string(name.Select(c => "\\:{}[]|;<>?`~".Contains(c) ? '-' : c).ToArray()).Trim();
        }

        /// <summary>
        /// Fixture keys combine name and rounded size, so identical fixtures share one family type.
        /// </summary>
        private static string FixtureKey(RevitFixture f)
        {
            return "QUALEZA " + f.Name + " " + Mm(f.WidthMm) + "x" + Mm(f.DepthMm) + "x" + Mm(f.HeightMm);
        }

        /// <summary>
        /// Fragments of existing family names tried in order by FromProject, which matches them as
        /// case-insensitive substrings; an unknown kind yields an empty list, so FromProject
        /// returns null and only generated families can serve that kind.
        /// </summary>
        private static string[] FixtureFamilies(string kind)
        {
            return kind switch
            {
                "Toilet" => new[] { "Water Closet", "Toilet", "WC" },
                "Lavabo" => new[] { "Lavatory", "Lavabo", "Sink Vanity", "Vanity", "Basin" },
                "KitchenSink" => new[] { "Sink - Kitchen", "Kitchen", "Sink" },
                "Urinal" => new[] { "Urinal" },
                "Bathtub" => new[] { "Tub", "Bath" },
                "Shower" => new[] { "Shower" },
                _ => Array.Empty<string>(),
            };
        }

        /// <summary>Chuẩn bị khung tên, loại cột, dầm, thiết bị trước khi dựng.
        /// Family phải tạo từ mẫu chạy sau khi giao dịch loại đã đóng.</summary>
        private void PrepareFamilies(RevitPackage pkg)
        {
            // Material names are collected first because BeamKey, used below to group beams, reads
            // them.
            foreach (var bm in pkg.BuildingMaterials)
                _materialNames.TryAdd(bm.Id, Clean(bm.Name));
            // Factory calls that create families from templates are collected here and run only
            // after the transaction below has committed.
            var deferred = new List<Action>();
            var factory = new FamilyFactory(_doc, Log);
            // One title block per distinct name; the first sheet using a name supplies the paper
            // size and title block data.
            foreach (var sh in pkg.Sheets.Where(s => !string.IsNullOrEmpty(s.TitleBlockName)))
            {
                if (_titleBlocks.ContainsKey(sh.TitleBlockName)) continue;
                var tb = factory.TitleBlock(sh.TitleBlockName, sh.PaperSize, sh.PaperWidthMm, sh.PaperHeightMm, sh.TitleBlock);
                if (tb != null) _titleBlocks[sh.TitleBlockName] = tb.Id;
            }
            var beamFamilies = new[] { "Concrete-Rectangular Beam", "Concrete-Rectangular-Beam", "Rectangular Beam", BeamFamily };
            // When there are beams and no beam family of the listed names exists, a rectangular
            // beam family is generated from the first beam's size, so FromProject below can find
            // it under BeamFamily and size a type per group.
            if (pkg.Beams.Count > 0 && !new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_StructuralFraming).Cast<FamilySymbol>()
                    .Any(f => beamFamilies.Any(n => f.FamilyName.Contains(n, StringComparison.OrdinalIgnoreCase))))
            {
                var first = pkg.Beams[0];
                factory.RectBeam(BeamFamily, MmToFt(first.WidthMm), MmToFt(first.HeightMm));
            }
            // Materials by id, keeping the first of any duplicates, for the fixture builders that
            // colour faces.
            var materials = pkg.BuildingMaterials.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());

            using (var t = new Transaction(_doc, "QUALEZA: loại cột, dầm, thiết bị"))
            {
                t.Start();
                // Each group reuses a project family type sized to the group through FromProject;
                // only when none matches is a box family deferred, with a constant 3000 mm height
                // for columns and zero length for beams.
                foreach (var g in pkg.Columns.GroupBy(ColumnKey))
                {
                    var c = g.First();
                    var families = c.Shape == "Round"
                        ? new[] { "Concrete-Round-Column", "Round-Column", "Round Column" }
                        : new[] { "Concrete-Rectangular-Column", "Rectangular-Column", "Rectangular Column" };
                    var existing = FromProject(BuiltInCategory.OST_StructuralColumns, families, g.Key, c.WidthMm, c.DepthMm);
                    if (existing != null) _symbols[g.Key] = existing;
                    else deferred.Add(() => Keep(g.Key, factory.Box("Metric Structural Column.rft", g.Key,
                        MmToFt(c.WidthMm), MmToFt(c.DepthMm), MmToFt(3000), BoxKind.Column)));
                }
                foreach (var g in pkg.Beams.GroupBy(BeamKey))
                {
                    var b = g.First();
                    var existing = FromProject(BuiltInCategory.OST_StructuralFraming, beamFamilies, g.Key, b.WidthMm, b.HeightMm);
                    if (existing != null) _symbols[g.Key] = existing;
                    else deferred.Add(() => Keep(g.Key, factory.Box("Metric Structural Framing - Beams and Braces.rft", g.Key,
                        MmToFt(b.WidthMm), 0, MmToFt(b.HeightMm), BoxKind.Beam)));
                }
                foreach (var g in pkg.Fixtures.GroupBy(FixtureKey))
                {
                    var f = g.First();
                    var body = f.Body;
                    // Fixtures with mesh data try, in order, a shaped family when DefaultBody is
                    // set, then a mesh family, then any existing project fixture of the kind; all
                    // three run deferred because the first two create families.
                    if (body != null && body.Faces.Any(x => x.Polygons.Count > 0))
                    {
                        deferred.Add(() =>
                        {
                            var sym = f.DefaultBody
                                ? factory.Shaped("Metric Plumbing Fixture.rft", g.Key, f.FixtureKind, f.WidthMm, f.DepthMm, f.HeightMm,
                                    body.Faces.FirstOrDefault(x => x.Polygons.Count > 0)?.MaterialId ?? "", materials, f.PlanSymbolMm)
                                : null;
                            if (sym == null) sym = factory.Mesh("Metric Plumbing Fixture.rft", g.Key, body, materials, f.PlanSymbolMm);
                            if (sym == null) sym = FromProject(BuiltInCategory.OST_PlumbingFixtures, FixtureFamilies(f.FixtureKind), null, 0, 0);
                            Keep(g.Key, sym);
                        });
                        continue;
                    }
                    // Without mesh data, an existing fixture family of the kind is used as is,
                    // unresized; otherwise a box of at least 50 mm per side is generated.
                    var existing = FromProject(BuiltInCategory.OST_PlumbingFixtures, FixtureFamilies(f.FixtureKind), null, 0, 0);
                    if (existing != null) _symbols[g.Key] = existing;
                    else deferred.Add(() => Keep(g.Key, factory.Box("Metric Plumbing Fixture.rft", g.Key,
                        MmToFt(Math.Max(f.WidthMm, 50)), MmToFt(Math.Max(f.DepthMm, 50)), MmToFt(Math.Max(f.HeightMm, 50)), BoxKind.Point)));
                }
                t.Commit();
            }
            // Runs after commit; each action stores its symbol through Keep, which logs keys that
            // got none.
            foreach (var action in deferred) action();
        }

        /// <summary>Family có sẵn trong dự án theo tên gần đúng; typeName null thì lấy loại đầu tiên, không đổi kích thước.</summary>
        private FamilySymbol FromProject(BuiltInCategory bic, string[] families, string typeName, double aMm, double bMm)
        {
            // Tries candidate family names in order and stops at the first that matches any symbol
            // by substring. With typeName null the first match is returned unchanged; otherwise a
            // type of that exact name is reused or the first match duplicated, then its two sizes
            // are set by parameter name.
            var symbols = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(bic)
                .Cast<FamilySymbol>().ToList();
            foreach (var name in families)
            {
                var matches = symbols.Where(s => s.FamilyName.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0) continue;
                if (typeName == null)
                {
                    Log.Add("  dùng family có sẵn " + matches[0].FamilyName + ":" + matches[0].Name);
                    return matches[0];
                }
                var sym = matches.FirstOrDefault(s => s.Name == typeName) ?? (FamilySymbol)matches[0].Duplicate(typeName);
                // The non-short-circuit & tries both sizes even when the first fails, and sized is
                // true only if both were set. For a 400 × 600 column, b or Width gets 400 mm and
                // h, Depth, Height or Tiefe gets 600 mm, whichever name the family has first.
                var sized = SetLength(sym, new[] { "b", "Width", "Breite", "d" }, aMm)
                          & SetLength(sym, new[] { "h", "Depth", "Height", "Tiefe" }, bMm);
                Log.Add("  dùng family có sẵn " + sym.FamilyName + ":" + sym.Name + (sized ? "" : " (không đặt được kích thước)"));
                return sym;
            }
            return null;
        }

        /// <summary>
        /// Sets the first writable length parameter found among the names and stops there; returns
        /// false when none qualifies, leaving that size unchanged.
        /// </summary>
        private static bool SetLength(Element el, string[] names, double mm)
        {
            foreach (var n in names)
            {
                var p = el.LookupParameter(n);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                p.Set(MmToFt(mm));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores a prepared symbol, or logs the key when preparation produced none, so the
        /// matching elements are later skipped.
        /// </summary>
        private void Keep(string key, FamilySymbol sym)
        {
            if (sym != null) { _symbols[key] = sym; return; }
            Log.Add($"  không có family cho \"{key}\"");
        }

        /// <summary>
        /// Activates the symbol before returning it, because placement needs an active type;
        /// returns null for keys that were never prepared.
        /// </summary>
        private FamilySymbol Symbol(string key)
        {
            if (!_symbols.TryGetValue(key, out var sym)) return null;
            if (!sym.IsActive) sym.Activate();
            return sym;
        }

        private RoofType RoofTypeFor(RevitRoof r)
        {
            // Prefers a type whose name starts with "Generic" and that has layers, then any
            // layered type. Without a layered type, or when the thickness is under 1 mm, an
            // existing type is returned unchanged.
            var types = new FilteredElementCollector(_doc).OfClass(typeof(RoofType)).Cast<RoofType>().ToList();
            var baseType = types.FirstOrDefault(t => t.Name.StartsWith("Generic", StringComparison.OrdinalIgnoreCase) && t.GetCompoundStructure() != null)
                        ?? types.FirstOrDefault(t => t.GetCompoundStructure() != null);
            if (baseType == null || r.ThicknessMm < 1) return baseType ?? types.FirstOrDefault();
            // Otherwise one type per rounded thickness, for example "QUALEZA Mái 200mm", gets a
            // single structural layer; roofs of equal thickness share it, so the material set by
            // the last of them applies to all.
            var name = string.Format("QUALEZA Mái {0:0}mm", Math.Round(r.ThicknessMm));
            var type = types.FirstOrDefault(x => x.Name == name) ?? (RoofType)baseType.Duplicate(name);
            var material = _materialsByUid.TryGetValue(r.MaterialId, out var matId) && matId != null ? matId : ElementId.InvalidElementId;
            type.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(
                MaterialFunctionAssignment.Structure, MmToFt(r.ThicknessMm), material));
            return type;
        }

        // ================= Cột, dầm =================

        private ElementId EnsureColumn(RevitColumn c)
        {
            // Columns are updated in place: the prepared type and point are set on the tagged
            // instance, so its id stays.
            var symbol = Symbol(ColumnKey(c));
            if (symbol == null) return ElementId.InvalidElementId;
            var levelId = ResolveLevelId(c.LevelId);
            var level = (Level)_doc.GetElement(levelId);
            var at = Pt2Mm(c.LocationMm, level.Elevation * MmPerFoot);
            var inst = FindTagged<FamilyInstance>(c.Id);
            if (inst == null)
                inst = _doc.Create.NewFamilyInstance(at, symbol, level, StructuralType.Column);
            else
            {
                inst.Symbol = symbol;
                if (inst.Location is LocationPoint lp) lp.Point = at;
            }
            inst.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(levelId);
            inst.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(MmToFt(c.BaseOffsetMm));
            // With a known top level the top is that level plus TopOffsetMm; otherwise it is the
            // base level itself plus base offset and unconnected height, so a column with 0 mm
            // base offset and 3300 mm height ends 3300 mm above its base level.
            if (!string.IsNullOrEmpty(c.TopLevelId) && _levelsByUid.TryGetValue(c.TopLevelId, out var topId) && topId != null)
            {
                inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topId);
                inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(MmToFt(c.TopOffsetMm));
            }
            else
            {
                inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(levelId);
                inst.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(MmToFt(c.BaseOffsetMm + c.UnconnectedHeightMm));
            }
            // Rotation is about the vertical line through the placement point, after the level
            // constraints are set. An updated column keeps its turn, so only the difference to the
            // package's angle is applied; otherwise each import would turn it again.
            var turned = inst.Location is LocationPoint now ? now.Rotation * 180 / Math.PI : 0;
            Rotate(inst, at, c.RotationDeg - turned);
            TagElement(inst, c.Id);
            return inst.Id;
        }

        private void Rotate(Element el, XYZ at, double deg)
        {
            // Angles under 1e-6 degrees are skipped; others are converted from degrees to radians.
            if (Math.Abs(deg) < 1e-6) return;
            var axis = Line.CreateBound(at, at + XYZ.BasisZ);
            ElementTransformUtils.RotateElement(_doc, el.Id, axis, deg * Math.PI / 180);
        }

        private ElementId EnsureBeam(RevitBeam b)
        {
            var symbol = Symbol(BeamKey(b));
            if (symbol == null) return ElementId.InvalidElementId;
            // A known top level replaces the base level, and the beam line sits at that level's
            // elevation plus TopOffsetMm; with a level at 3000 mm and a -50 mm offset both ends
            // are at 2950 mm.
            var levelId = ResolveLevelId(b.LevelId);
            if (!string.IsNullOrEmpty(b.TopLevelId) && _levelsByUid.TryGetValue(b.TopLevelId, out var topId) && topId != null)
                levelId = topId;
            var level = (Level)_doc.GetElement(levelId);
            var zMm = level.Elevation * MmPerFoot + b.TopOffsetMm;
            var s = Pt2Mm(b.StartMm, zMm);
            var e = Pt2Mm(b.EndMm, zMm);
            // Ends closer than 1e-3 ft return InvalidElementId before the old beam is touched;
            // after that the old beam is deleted and a new one placed along the line.
            if (s.DistanceTo(e) < 1e-3) return ElementId.InvalidElementId;
            var old = FindTagged<FamilyInstance>(b.Id);
            if (old != null) _doc.Delete(old.Id);
            // The material is written on the shared type, so every beam using this symbol shows
            // the material of the last beam processed; BeamKey includes the material name to keep
            // different materials on different types.
            SetBeamMaterial(symbol, b.MaterialId);
            var inst = _doc.Create.NewFamilyInstance(Line.CreateBound(s, e), symbol, level, StructuralType.Beam);
            TagElement(inst, b.Id);
            return inst.Id;
        }

        private void SetBeamMaterial(FamilySymbol symbol, string materialId)
        {
            // Prefers a writable parameter named "Vật liệu dầm", then the structural material
            // parameter, and logs an error when neither is writable; it writes and logs only when
            // the value changes.
            if (!_materialsByUid.TryGetValue(materialId, out var matId) || matId == null || matId == ElementId.InvalidElementId) return;
            var p = symbol.LookupParameter(FamilyFactory.BeamMaterialParam);
            if (p == null || p.IsReadOnly) p = symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (p == null || p.IsReadOnly)
            {
                Log.Add($"  LỖI: loại dầm {symbol.Name} không có tham số vật liệu");
                return;
            }
            if (p.AsElementId() != matId)
            {
                p.Set(matId);
                Log.Add($"  loại dầm {symbol.Name}: vật liệu {_doc.GetElement(matId)?.Name} (tham số {p.Definition.Name})");
            }
        }

        // ================= Cầu thang, lan can, trần, thiết bị, phòng =================

        /// <summary>Cầu thang dựng ngoài giao dịch nhóm: StairsEditScope tự mở giao dịch riêng.</summary>
        private ElementId EnsureStair(RevitStair st)
        {
            // Needs two baseline points. The top level is the level above the base whose elevation
            // is nearest the stair's top, so with base 0, offset 0 and height 3000 mm, levels at
            // 2800 and 3600 mm pick 2800 mm; no level above means no stair.
            if (st.BaselineMm.Count < 2) return ElementId.InvalidElementId;
            var baseId = ResolveLevelId(st.LevelId);
            var baseLevel = (Level)_doc.GetElement(baseId);
            var topFt = baseLevel.Elevation + MmToFt(st.BaseOffsetMm + st.TotalHeightMm);
            var topLevel = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.Elevation > baseLevel.Elevation + 1e-3)
                .OrderBy(l => Math.Abs(l.Elevation - topFt))
                .FirstOrDefault();
            if (topLevel == null)
            {
                Log.Add("  cầu thang: không có tầng phía trên");
                return ElementId.InvalidElementId;
            }
            // The old stair is deleted in its own committed transaction, since no group
            // transaction is open here.
            var old = FindTagged<Stairs>(st.Id);
            if (old != null)
            {
                using var del = new Transaction(_doc, "QUALEZA: xoá cầu thang cũ");
                del.Start();
                _doc.Delete(old.Id);
                del.Commit();
            }
            ElementId stairsId;
            // The edit scope creates the stairs element; runs are added inside an inner
            // transaction, and the scope then commits with QuietFailures bound to Log.
            using (var scope = new StairsEditScope(_doc, "QUALEZA: cầu thang"))
            {
                stairsId = scope.Start(baseId, topLevel.Id);
                using (var t = new Transaction(_doc, "QUALEZA: vế thang"))
                {
                    t.Start();
                    var stairs = (Stairs)_doc.GetElement(stairsId);
                    var typeId = StairTypeFor(stairs, st);
                    if (typeId != ElementId.InvalidElementId) stairs.ChangeTypeId(typeId);
                    // The desired riser count is set only when the package asks for more than one
                    // riser.
                    if (st.RiserCount > 1) stairs.DesiredRisersNumber = st.RiserCount;
                    // Each baseline segment becomes a straight run centred on it, starting at the
                    // previous run's top elevation so consecutive runs climb in sequence; the
                    // first starts at the base level elevation plus offset.
                    var z = baseLevel.Elevation + MmToFt(st.BaseOffsetMm);
                    for (var i = 0; i + 1 < st.BaselineMm.Count; i++)
                    {
                        var a = Pt2Mm(st.BaselineMm[i]);
                        var b = Pt2Mm(st.BaselineMm[i + 1]);
                        var path = Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z));
                        var run = StairsRun.CreateStraightRun(_doc, stairsId, path, StairsRunJustification.Center);
                        if (st.WidthMm > 1) run.ActualRunWidth = MmToFt(st.WidthMm);
                        z = run.TopElevation;
                    }
                    t.Commit();
                }
                scope.Commit(new QuietFailures(Log));
            }
            // The stairs are read back because the element may be gone after the scope commits;
            // the log then shows the riser height and tread depth that were requested.
            if (_doc.GetElement(stairsId) is not Stairs built)
            {
                Log.Add($"  cầu thang bị Revit xoá khi ghi (cao bậc {st.TotalHeightMm / Math.Max(1, st.RiserCount):0} mm, sâu bậc {st.TreadDepthMm:0} mm)");
                return ElementId.InvalidElementId;
            }
            // On success the run and riser counts, height and bounding box are logged in
            // millimetres.
            var bb = built.get_BoundingBox(null);
            Log.Add($"  cầu thang: {built.GetStairsRuns().Count} vế, {built.ActualRisersNumber} bậc, cao {built.Height * MmPerFoot:0} mm"
                    + (bb == null
                        ? ", không có hình"
                        : $", hộp bao X {bb.Min.X * MmPerFoot:0}..{bb.Max.X * MmPerFoot:0} Y {bb.Min.Y * MmPerFoot:0}..{bb.Max.Y * MmPerFoot:0} Z {bb.Min.Z * MmPerFoot:0}..{bb.Max.Z * MmPerFoot:0}"));
            // Tagging needs its own transaction because the edit scope has already committed.
            using (var t = new Transaction(_doc, "QUALEZA: gắn mã cầu thang"))
            {
                t.Start();
                var el = _doc.GetElement(stairsId);
                if (el != null) TagElement(el, st.Id);
                t.Commit();
            }
            return stairsId;
        }

        /// <summary>Loại cầu thang nới giới hạn cao bậc, sâu bậc cho vừa bậc của gói; không cần nới thì giữ loại hiện tại.</summary>
        private ElementId StairTypeFor(Stairs stairs, RevitStair st)
        {
            // Widens the current type's limits only as far as the package needs: maximum riser to
            // the rounded-up riser plus 1 mm, minimum tread to the rounded-down tread minus 1 mm.
            // For 3000 mm over 17 risers, 176.5 rounds up to 177, so the limit becomes at least
            // 178 mm; a 280 mm tread allows 279 mm. When the current type already allows both,
            // InvalidElementId is returned and the stairs keep it.
            if (_doc.GetElement(stairs.GetTypeId()) is not StairsType current) return ElementId.InvalidElementId;
            var riserMm = st.RiserCount > 0 ? st.TotalHeightMm / st.RiserCount : 0;
            var maxRiser = Math.Max(current.MaxRiserHeight, MmToFt(Math.Ceiling(riserMm) + 1));
            var minTread = Math.Min(current.MinTreadDepth, MmToFt(Math.Floor(st.TreadDepthMm) - 1));
            if (Math.Abs(maxRiser - current.MaxRiserHeight) < 1e-9 && Math.Abs(minTread - current.MinTreadDepth) < 1e-9)
                return ElementId.InvalidElementId;
            // Types are named after the rounded values, "QUALEZA bậc 177x280" in the example, so
            // imports with equal steps share one type; the minimum tread never goes below 50 mm.
            var name = string.Format("QUALEZA bậc {0:0}x{1:0}", Math.Ceiling(riserMm), Math.Floor(st.TreadDepthMm));
            var type = new FilteredElementCollector(_doc).OfClass(typeof(StairsType)).Cast<StairsType>()
                .FirstOrDefault(x => x.Name == name);
            if (type == null) type = (StairsType)current.Duplicate(name);
            type.MaxRiserHeight = maxRiser;
            type.MinTreadDepth = Math.Max(minTread, MmToFt(50));
            return type.Id;
        }

        private ElementId EnsureRailing(RevitRailing rl)
        {
            // Needs at least two path points and uses the first railing type in the document; the
            // tagged railing is deleted and recreated.
            if (rl.PathMm.Count < 2) return ElementId.InvalidElementId;
            var levelId = ResolveLevelId(rl.LevelId);
            var typeId = new FilteredElementCollector(_doc).OfClass(typeof(RailingType)).FirstElementId();
            if (typeId == ElementId.InvalidElementId) return ElementId.InvalidElementId;
            var old = FindTagged<Railing>(rl.Id);
            if (old != null) _doc.Delete(old.Id);
            // The path is an open chain of line segments, skipping segments of 1e-4 ft or less;
            // Base Offset is found by its display name, so it is only set where a parameter of
            // that name exists.
            var path = new CurveLoop();
            for (var i = 0; i + 1 < rl.PathMm.Count; i++)
            {
                var a = Pt2Mm(rl.PathMm[i]);
                var b = Pt2Mm(rl.PathMm[i + 1]);
                if (a.DistanceTo(b) > 1e-4) path.Append(Line.CreateBound(a, b));
            }
            var railing = Railing.Create(_doc, path, typeId, levelId);
            railing.LookupParameter("Base Offset")?.Set(MmToFt(rl.BaseOffsetMm));
            TagElement(railing, rl.Id);
            return railing.Id;
        }

        private ElementId EnsureCeiling(RevitCeiling ce)
        {
            if (ce.OuterLoopMm.Count < 3) return ElementId.InvalidElementId;
            var levelId = ResolveLevelId(ce.LevelId);
            // Prefers a layered ceiling type as the base. When it has layers and the thickness
            // exceeds 0.5 mm, a type per rounded thickness gets a single structural layer with no
            // shell layers, built from the base type's structure; otherwise the base type is used
            // unchanged.
            var types = new FilteredElementCollector(_doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().ToList();
            var baseType = types.FirstOrDefault(t => t.GetCompoundStructure() != null) ?? types.FirstOrDefault();
            if (baseType == null) return ElementId.InvalidElementId;
            var type = baseType;
            if (baseType.GetCompoundStructure() != null && ce.ThicknessMm > 0.5)
            {
                var name = string.Format("QUALEZA Trần {0:0}mm", Math.Round(ce.ThicknessMm));
                type = types.FirstOrDefault(t => t.Name == name) ?? (CeilingType)baseType.Duplicate(name);
                var material = _materialsByUid.TryGetValue(ce.MaterialId, out var matId) && matId != null ? matId : ElementId.InvalidElementId;
                var cs = baseType.GetCompoundStructure();
                cs.SetLayers(new List<CompoundStructureLayer>
                {
                    new CompoundStructureLayer(Math.Max(MmToFt(ce.ThicknessMm), CompoundStructure.GetMinimumLayerThickness()),
                        MaterialFunctionAssignment.Structure, material),
                });
                cs.SetNumberOfShellLayers(ShellLayerType.Interior, 0);
                cs.SetNumberOfShellLayers(ShellLayerType.Exterior, 0);
                cs.StructuralMaterialIndex = 0;
                type.SetCompoundStructure(cs);
            }
            // The tagged ceiling is deleted and a new one created from the outline and the voids
            // of three or more points, then set HeightMm above its level.
            var old = FindTagged<Ceiling>(ce.Id);
            if (old != null) _doc.Delete(old.Id);
            var loops = new List<CurveLoop> { BuildClosedLoop(ce.OuterLoopMm, 0) };
            loops.AddRange(ce.VoidLoopsMm.Where(h => h.Count >= 3).Select(h => BuildClosedLoop(h, 0)));
            var ceiling = Ceiling.Create(_doc, loops, type.Id, levelId);
            ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(MmToFt(ce.HeightMm));
            TagElement(ceiling, ce.Id);
            return ceiling.Id;
        }

        private ElementId EnsureFixture(RevitFixture fx)
        {
            // Fixtures of an unprepared key are skipped. The point's height is level elevation
            // plus BaseOffsetMm, and each import deletes and recreates the instance before
            // rotating it about the vertical axis.
            var symbol = Symbol(FixtureKey(fx));
            if (symbol == null) return ElementId.InvalidElementId;
            var levelId = ResolveLevelId(fx.LevelId);
            var level = (Level)_doc.GetElement(levelId);
            var at = Pt2Mm(fx.LocationMm, level.Elevation * MmPerFoot + fx.BaseOffsetMm);
            var old = FindTagged<FamilyInstance>(fx.Id);
            if (old != null) _doc.Delete(old.Id);
            var inst = _doc.Create.NewFamilyInstance(at, symbol, level, StructuralType.NonStructural);
            Rotate(inst, at, fx.RotationDeg);
            TagElement(inst, fx.Id);
            return inst.Id;
        }

        private ElementId EnsureRoom(RevitRoom rm)
        {
            var levelId = ResolveLevelId(rm.LevelId);
            var level = (Level)_doc.GetElement(levelId);
            // The label point is the room's placement point; an existing tagged room keeps its
            // location and only gets its name, number, upper offset and tags refreshed, while a
            // new room is placed at that point on the level.
            var at = new UV(MmToFt(rm.LabelPosMm[0]), MmToFt(rm.LabelPosMm[1]));
            var room = FindTagged<Room>(rm.Id) ?? _doc.Create.NewRoom(level, at);
            room.Name = rm.Name;
            room.Number = rm.Number;
            room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.Set(MmToFt(rm.HeightMm));
            TagElement(room, rm.Id);
            TagRoomInPlans(room, level, at);
            return room.Id;
        }

        /// <summary>Tag phòng trong mọi mặt bằng kiến trúc/phối hợp của tầng, nếu chưa có.</summary>
        private void TagRoomInPlans(Room room, Level level, UV at)
        {
            // Tags only in non-template floor plans of the room's level with Architectural or
            // Coordination discipline, and only where no tag for this room exists, so re-imports
            // do not stack tags. The tag goes at the package label point, not at the room's
            // current location.
            var plans = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel?.Id == level.Id
                            && (v.Discipline == ViewDiscipline.Architectural || v.Discipline == ViewDiscipline.Coordination));
            foreach (var plan in plans)
            {
                var tagged = new FilteredElementCollector(_doc, plan.Id).OfCategory(BuiltInCategory.OST_RoomTags)
                    .OfType<RoomTag>().Any(t => t.Room?.Id == room.Id);
                if (!tagged) _doc.Create.NewRoomTag(new LinkElementId(room.Id), at, plan.Id);
            }
        }

        // ================= View =================

        private ElementId EnsureViewAndAnnotations(RevitView rv)
        {
            // A tagged view is reused whatever its kind. New floor plans need a level and use the
            // view family chosen from SubKind, falling back to any floor plan family; sections and
            // elevations with a cut line become sections; any other non-plan kind, or a section
            // that could not be made, becomes a drafting view. A floor plan that cannot be created
            // returns InvalidElementId.
            var view = FindTagged<View>(rv.Id);
            if (view == null)
            {
                if (rv.ViewType == "FloorPlan" && rv.LevelId != null)
                {
                    var levelId = ResolveLevelId(rv.LevelId);
                    var family = rv.SubKind switch
                    {
                        "tran" => ViewFamily.CeilingPlan,
                        "dinh_vi_cot" or "dinh_vi_dam" => ViewFamily.StructuralPlan,
                        _ => ViewFamily.FloorPlan,
                    };
                    var types = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
                    var vft = types.FirstOrDefault(t => t.ViewFamily == family)
                           ?? types.FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
                    if (vft != null) view = ViewPlan.Create(_doc, vft.Id, levelId);
                }
                else if (rv.CutLine != null && (rv.ViewType == "Section" || rv.ViewType == "Elevation" || rv.ViewType == "InteriorElevation"))
                    view = MakeSection(rv);
                if (view == null && rv.ViewType != "FloorPlan")
                {
                    var drafting = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
                    if (drafting != null) view = ViewDrafting.Create(_doc, drafting.Id);
                }
            }
            if (view == null) return ElementId.InvalidElementId;
            // The drawing frame is recomputed for section views on every import, so annotations
            // follow a changed cut line.
            if (view is ViewSection && rv.CutLine != null)
                _viewDraw[view.Id] = SectionFrame(rv.CutLine);
            // Interior elevations hide levels and grids.
            if (view is ViewSection && rv.ViewType == "InteriorElevation")
            {
                view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels), true);
                view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), true);
            }
            // Cut heights apply to plans other than ceiling plans: the top clip is raised to at
            // least 100 mm above the cut so the range stays ordered, and a bottom offset sets both
            // the bottom and the view depth. A 1200 mm cut gives a top of at least 1300 mm. An
            // exception from setting the range is logged and the view kept.
            if (view is ViewPlan plan && plan.ViewType != ViewType.CeilingPlan && rv.CutHeightMm is double cut)
            {
                try
                {
                    var range = plan.GetViewRange();
                    range.SetOffset(PlanViewPlane.TopClipPlane, Math.Max(range.GetOffset(PlanViewPlane.TopClipPlane), MmToFt(cut + 100)));
                    range.SetOffset(PlanViewPlane.CutPlane, MmToFt(cut));
                    if (rv.BottomOffsetMm is double bottom)
                    {
                        range.SetOffset(PlanViewPlane.BottomClipPlane, MmToFt(bottom));
                        range.SetOffset(PlanViewPlane.ViewDepthPlane, MmToFt(bottom));
                    }
                    plan.SetViewRange(range);
                }
                catch (Exception e)
                {
                    Log.Add($"  view {rv.Name}: không đặt được cao độ cắt {cut:0} mm ({e.Message})");
                }
            }
            // Scale is kept at 1 or more; then the name, uid and annotations are applied on every
            // run, the annotations replacing the previous run's.
            view.Scale = Math.Max(rv.Scale, 1);
            TrySetName(view, rv.Name);
            TagElement(view, rv.Id);
            PopulateAnnotations(view, rv.Annotations);
            return view.Id;
        }

        private void HideSectionMarksInSections()
        {
            // Regenerates so the viewer elements of sections created in this group can be
            // collected, then hides every section mark that can be hidden inside each section view
            // that has a drawing frame; plans keep theirs.
            _doc.Regenerate();
            foreach (var id in _viewDraw.Keys.Where(k => _doc.GetElement(k) is ViewSection))
            {
                var view = (View)_doc.GetElement(id);
                var marks = new FilteredElementCollector(_doc, id).OfCategory(BuiltInCategory.OST_Viewers)
                    .Where(e => e.CanBeHidden(view)).Select(e => e.Id).ToList();
                if (marks.Count > 0) view.HideElements(marks);
            }
        }

        /// <summary>Hệ toạ độ bản vẽ của mặt cắt: X dọc đường cắt, Y lên trên, gốc ở đầu trái khi nhìn theo hướng nhìn.</summary>
        private static Transform SectionFrame(RevitCutLine cl)
        {
            var s = Pt2Mm(cl.StartMm);
            var e = Pt2Mm(cl.EndMm);
            // Right is the look direction crossed with up, and BasisZ comes out opposite to the
            // look direction. Looking along +Y gives right = +X and BasisZ = -Y, and the endpoint
            // with the smaller X becomes the origin, so drawing X grows from left to right.
            var right = new XYZ(cl.LookDir[0], cl.LookDir[1], 0).Normalize().CrossProduct(XYZ.BasisZ);
            var t = Transform.Identity;
            t.Origin = s.DotProduct(right) <= e.DotProduct(right) ? s : e;
            t.BasisX = right;
            t.BasisY = XYZ.BasisZ;
            t.BasisZ = right.CrossProduct(XYZ.BasisZ);
            return t;
        }

        /// <summary>
        /// Builds the section box in the frame's coordinates with X and Z negated, so drawing X
        /// from minX to maxX becomes box X from -maxX to -minX. Without annotations a 6000 mm cut
        /// line gives box X from -6500 to 500 mm and Y from -1500 to 4500 mm; depth is the cut
        /// depth, or 30000 mm when it is 1 mm or less.
        /// </summary>
        private ViewSection MakeSection(RevitView rv)
        {
            var cut = rv.CutLine;
            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Section);
            if (vft == null) return null;
            var frame = SectionFrame(cut);
            var span = Math.Abs((Pt2Mm(cut.EndMm) - Pt2Mm(cut.StartMm)).DotProduct(frame.BasisX));
            var box = Transform.Identity;
            box.Origin = frame.Origin;
            box.BasisX = -frame.BasisX;
            box.BasisY = XYZ.BasisZ;
            box.BasisZ = -frame.BasisZ;
            double minX = 0, maxX = span, minY = MmToFt(-1000), maxY = MmToFt(4000);
            // Hộp cắt đủ rộng để chứa cả nét vẽ 2D của mặt cắt.
            foreach (var p in DrawingPoints(rv.Annotations))
            {
                minX = Math.Min(minX, MmToFt(p[0]));
                maxX = Math.Max(maxX, MmToFt(p[0]));
                minY = Math.Min(minY, MmToFt(p[1]));
                maxY = Math.Max(maxY, MmToFt(p[1]));
            }
            var margin = MmToFt(500);
            var depth = MmToFt(cut.DepthMm > 1 ? cut.DepthMm : 30000);
            var bounds = new BoundingBoxXYZ
            {
                Transform = box,
                Min = new XYZ(-maxX - margin, minY - margin, 0),
                Max = new XYZ(-minX + margin, maxY + margin, depth),
            };
            var section = ViewSection.CreateSection(_doc, vft.Id, bounds);
            if (rv.ViewType == "InteriorElevation")
                section.get_Parameter(BuiltInParameter.SECTION_COARSER_SCALE_PULLDOWN_METRIC)?.Set(50);
            return section;
        }

        private static IEnumerable<double[]> DrawingPoints(RevitViewAnnotations a)
        {
            // Only detail lines, text origins and dimension points widen the section box; arcs,
            // filled regions, leaders and tags do not.
            foreach (var l in a.DetailLines)
            {
                yield return l.StartMm;
                yield return l.EndMm;
            }
            foreach (var t in a.TextNotes)
                yield return t.OriginMm;
            foreach (var d in a.Dimensions)
                foreach (var p in d.PointsMm)
                    yield return p;
        }

        // ================= Bản vẽ 2D =================

        /// <summary>Xoá nét 2D của lượt trước rồi vẽ lại; mọi phần tử mới thuộc view được gắn mã "2d:".</summary>
        private void PopulateAnnotations(View view, RevitViewAnnotations annots)
        {
            // Every element drawn into a view carries the uid "2d:" plus the view's UniqueId.
            // Elements owned by the view with any "2d:" uid are deleted first, the remaining owned
            // ids are remembered, and after drawing, even when it throws, every new owned element
            // that is not a viewport is stamped. Viewports stay unstamped so the next cleanup
            // keeps them; stamps are written directly, so _existingByUid does not learn them until
            // the next constructor.
            var uid = "2d:" + view.UniqueId;
            var old = OwnedBy(view).ToElements()
                .Where(e => UidOf(e)?.StartsWith("2d:", StringComparison.Ordinal) ?? false)
                .Select(e => e.Id).ToList();
            if (old.Count > 0) _doc.Delete(old);
            var before = new HashSet<ElementId>(OwnedBy(view).ToElementIds());
            _draw = _viewDraw.TryGetValue(view.Id, out var draw) ? draw : Transform.Identity;
            try
            {
                DrawAnnotations(view, annots);
            }
            finally
            {
                _draw = Transform.Identity;
                foreach (var el in OwnedBy(view).ToElements())
                {
                    if (before.Contains(el.Id) || el is Viewport) continue;
                    var ent = new Entity(_schema);
                    ent.Set(FieldQualezaId, uid);
                    el.SetEntity(ent);
                }
            }
        }

        private FilteredElementCollector OwnedBy(View view)
        {
            // Collects the elements whose owner view is the given view, which is where detail
            // lines, text notes, regions and dimensions drawn in it end up.
            return new FilteredElementCollector(_doc).WherePasses(new ElementOwnerViewFilter(view.Id));
        }

        private string UidOf(Element e)
        {
            // Returns null for elements without this schema's entity, otherwise the stored uid.
            var ent = e.GetEntity(_schema);
            if (ent == null || !ent.IsValid()) return null;
            return ent.Get<string>(FieldQualezaId);
        }

        private void DrawAnnotations(View view, RevitViewAnnotations annots)
        {
            // Sizes given in paper millimetres are multiplied by this scale: 1 on sheets, which
            // are drawn at paper size, and the view scale elsewhere, so a 2.5 mm arrow at 1:100 is
            // 250 mm in the model.
            double scale = view is ViewSheet ? 1 : Math.Max(view.Scale, 1);
            var skipped = 0;
            // The first line subcategory whose name contains "Center" or "Dash" is used for every
            // non-zero LineType; when none exists those lines keep the default style.
            var dashed = LineStyle(n => n.Contains("Center", StringComparison.OrdinalIgnoreCase)
                                        || n.Contains("Dash", StringComparison.OrdinalIgnoreCase));
            foreach (var l in annots.DetailLines)
            {
                var s = D(l.StartMm);
                var e = D(l.EndMm);
                // Lines not longer than Revit's short curve tolerance are counted as skipped
                // instead of created.
                if (s.DistanceTo(e) <= ShortTol) { skipped++; continue; }
                var curve = _doc.Create.NewDetailCurve(view, Line.CreateBound(s, e));
                if (l.LineType != 0 && dashed != null) curve.LineStyle = dashed;
            }
            foreach (var a in annots.DetailArcs)
            {
                // The end angle is raised by full turns until it exceeds the start, so an arc from
                // 350° to 10° is drawn as 350° to 370°; arcs whose length is within the tolerance
                // are skipped. The arc lies in the view's drawing plane through _draw's axes.
                var start = a.StartAngleRad;
                var end = a.EndAngleRad;
                while (end <= start) end += 2 * Math.PI;
                if (MmToFt(a.RadiusMm) * (end - start) <= ShortTol || end - start < 1e-4) { skipped++; continue; }
                var arc = Arc.Create(D(a.CenterMm), MmToFt(a.RadiusMm), start, end, _draw.BasisX, _draw.BasisY);
                _doc.Create.NewDetailCurve(view, arc);
            }

            var regionTypes = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            // The solid type is the first whose foreground pattern is a solid fill, and the hatch
            // fallback the first other type, or the solid one when there is no other.
            var solidType = regionTypes.FirstOrDefault(t =>
                _doc.GetElement(t.ForegroundPatternId) is FillPatternElement p && p.GetFillPattern().IsSolidFill);
            var hatchType = regionTypes.FirstOrDefault(t => !ReferenceEquals(t, solidType)) ?? solidType;
            foreach (var fr in annots.FilledRegions.Where(f => f.LoopsMm.Count > 0))
            {
                FilledRegionType type;
                try
                {
                    // A pattern that RegionTypeFor cannot build falls back to the solid or hatch
                    // type by the IsSolid flag; regions with nothing to draw are skipped.
                    type = RegionTypeFor(fr, solidType ?? hatchType);
                }
                catch (Exception e)
                {
                    Log.Add($"  hatch {fr.PatternName}: Revit không dựng được mẫu ({e.Message}), dùng mẫu có sẵn");
                    type = fr.IsSolid ? solidType ?? hatchType : hatchType;
                }
                if (type == null && fr.HatchLines.Count == 0 && !fr.IsSolid && fr.Background == null) continue;
                if (type == null) type = fr.IsSolid ? solidType ?? hatchType : hatchType;
                // Each loop is cleaned with the short curve tolerance, mapped into the view
                // through _draw and kept only if three curves remain; each region is created in a
                // sub-transaction so one rejected region is rolled back and counted without
                // disturbing the others.
                var loops = fr.LoopsMm.Where(l => l.Count >= 3)
                    .Select(l => CurveLoop.CreateViaTransform(BuildClosedLoop(l, 0, ShortTol), _draw))
                    .Where(l => l.NumberOfCurves() >= 3)
                    .ToList();
                if (type == null || loops.Count == 0) continue;
                try
                {
                    using var sub = new SubTransaction(_doc);
                    sub.Start();
                    FilledRegion.Create(_doc, type.Id, view.Id, loops);
                    sub.Commit();
                }
                catch (Exception)
                {
                    skipped++;
                }
            }

            foreach (var t in annots.TextNotes)
            {
                if (string.IsNullOrWhiteSpace(t.Text)) continue;
                // Text size and font come from TextType; HAlign 1 and 2 mean centre and right,
                // VAlign 0 and 2 mean top and bottom, and any other value falls back to left and
                // middle. Rotation is given in degrees.
                var opt = new TextNoteOptions(TextType(t.Font, t.PaperHeightMm))
                {
                    HorizontalAlignment = t.HAlign switch
                    {
                        1 => HorizontalTextAlignment.Center,
                        2 => HorizontalTextAlignment.Right,
                        _ => HorizontalTextAlignment.Left,
                    },
                    VerticalAlignment = t.VAlign switch
                    {
                        0 => VerticalTextAlignment.Top,
                        2 => VerticalTextAlignment.Bottom,
                        _ => VerticalTextAlignment.Middle,
                    },
                    Rotation = t.RotationDeg * Math.PI / 180,
                };
                TextNote.Create(_doc, view.Id, D(t.OriginMm), t.Text, opt);
            }

            // Each dimension is isolated with Each so one failure is logged and the rest are still
            // drawn.
            foreach (var dim in annots.Dimensions)
                Each($"Dim {dim.Id}", () => MakeDimension(view, dim, scale));

            // Leaders become detail lines with a filled arrow at the first point pointing toward
            // the second; arrow sizes outside 0–20 paper mm use 2.5 mm, and no arrow is drawn when
            // there is no solid region type.
            foreach (var ld in annots.Leaders.Where(l => l.PointsMm.Count >= 2))
            {
                for (var i = 0; i + 1 < ld.PointsMm.Count; i++)
                {
                    var a = D(ld.PointsMm[i]);
                    var b = D(ld.PointsMm[i + 1]);
                    if (a.DistanceTo(b) > ShortTol) _doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                }
                var arrowMm = ld.ArrowSizeMm > 0 && ld.ArrowSizeMm < 20 ? ld.ArrowSizeMm : 2.5;
                Arrowhead(view, D(ld.PointsMm[0]), D(ld.PointsMm[1]), MmToFt(arrowMm * scale), solidType);
            }

            foreach (var tag in annots.Tags)
                Each($"Tag {tag.Id}", () => MakeTag(view, tag));

            // One summary line per view instead of one per skipped item.
            if (skipped > 0)
                Log.Add($"  view {view.Name}: bỏ {skipped} nét/miền tô quá nhỏ hoặc không khép kín");
        }

        /// <summary>Điểm bản vẽ (mm) sang toạ độ của view đang vẽ.</summary>
        private XYZ D(double[] xyMm)
        {
            // Drawing points are 2D millimetres at z = 0 mapped through the current frame; on
            // plans and sheets the frame is identity, so drawing coordinates are used directly.
            return _draw.OfPoint(Pt2Mm(xyMm));
        }

        /// <summary>Loại miền tô theo mẫu nét, màu nét và màu nền; cùng mẫu thì dùng lại cùng loại.</summary>
        private FilledRegionType RegionTypeFor(RevitFilledRegion fr, FilledRegionType baseType)
        {
            if (baseType == null) return null;
            // Hatch lines with spacing of 1e-3 mm or less are ignored; with no lines, no solid
            // flag and no background there is nothing to fill and null is returned.
            var lines = fr.HatchLines.Where(l => l.SpacingMm > 1e-3).ToList();
            var solid = fr.IsSolid;
            if (!solid && lines.Count == 0 && fr.Background == null) return null;
            // The key encodes the solid flag, each line's angle, spacing, stagger, reduced origin
            // and dashes, then foreground and background colours; one black 45° line at 3 mm
            // spacing, zero stagger and origin, without dashes or background gives
            // "H|45,3,0,0,0|c000000|b-". Equal keys reuse the cached type.
            var sb = new StringBuilder();
            sb.Append(solid ? "S" : "H");
            foreach (var l in lines)
            {
                var o = ReduceOrigin(l);
                sb.Append(string.Format("|{0:0.###},{1:0.###},{2:0.###},{3:0.##},{4:0.##}", l.AngleDeg, l.SpacingMm, l.StaggerMm, o[0], o[1]));
                foreach (var d in l.DashesMm)
                    sb.Append(string.Format(",{0:0.###}", d));
            }
            sb.Append("|c" + Rgb(fr.Color) + "|b" + (fr.Background == null ? "-" : Rgb(fr.Background)));
            var key = sb.ToString();
            if (_regionTypes.TryGetValue(key, out var cached)) return cached;
            // The name ends in the key's hash as eight hex digits, so a later import finds the
            // same type by name instead of duplicating it.
            var hash = ((uint)StableHash(key)).ToString("x8");
            var name = Clean("QUALEZA " + (solid ? "Tô đặc" : fr.PatternName) + " " + hash);
            var type = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                .FirstOrDefault(t => t.Name == name);
            if (type == null)
            {
                // A solid region, or one with only a background, draws a solid foreground: in the
                // region colour, black by default, when solid or hatched, and in the background
                // colour when there are no lines. A separate solid background is used only for
                // hatches with a background, and masking is on when there is a background or the
                // region is solid.
                var solidPattern = SolidPatternId();
                var foreground = solid || lines.Count == 0 ? solidPattern : MakeFillPattern(name, lines);
                type = (FilledRegionType)baseType.Duplicate(name);
                type.ForegroundPatternId = foreground;
                type.ForegroundPatternColor = ToColor(solid || lines.Count != 0 ? fr.Color ?? new int[3] : fr.Background);
                if (!solid && lines.Count > 0 && fr.Background != null)
                {
                    type.BackgroundPatternId = solidPattern;
                    type.BackgroundPatternColor = ToColor(fr.Background);
                }
                else type.BackgroundPatternId = ElementId.InvalidElementId;
                type.IsMasking = fr.Background != null | solid;
            }
            _regionTypes[key] = type;
            return type;
        }

        private ElementId SolidPatternId()
        {
            // First solid fill pattern in the document, or InvalidElementId when none.
            return new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(p => p.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;
        }

        private ElementId MakeFillPattern(string name, List<RevitHatchLine> lines)
        {
            // Builds a model pattern aligned to the view, one grid per hatch line with spacing as
            // offset and stagger as shift; lines without dashes get no segments and draw as
            // continuous lines.
            var pattern = new FillPattern(name, FillPatternTarget.Model, FillPatternHostOrientation.ToView);
            var grids = new List<FillGrid>();
            foreach (var l in lines)
            {
                var o = ReduceOrigin(l);
                var grid = new FillGrid
                {
                    Angle = l.AngleDeg * Math.PI / 180,
                    Origin = new UV(MmToFt(o[0]), MmToFt(o[1])),
                    Offset = MmToFt(l.SpacingMm),
                    Shift = MmToFt(l.StaggerMm),
                };
                var segments = Segments(l.DashesMm);
                if (segments.Count > 0) grid.SetSegments(segments);
                grids.Add(grid);
            }
            pattern.SetFillGrids(grids);
            return FillPatternElement.Create(_doc, pattern).Id;
        }

        /// <summary>Đưa gốc nét về ô lặp gần gốc toạ độ nhất, để cùng mẫu cho cùng khoá.</summary>
        private static double[] ReduceOrigin(RevitHatchLine l)
        {
            // Moves the line origin to the repeat cell nearest the coordinate origin without
            // changing the drawn pattern: whole rows of spacing come off the normal coordinate,
            // each shifting the along coordinate by the stagger, and the along coordinate is
            // wrapped into one dash period, or set to 0 for continuous lines. For angle 0, spacing
            // 10, no stagger or dashes, origin (23, 37) becomes (0, 7).
            var ang = l.AngleDeg * Math.PI / 180;
            var cos = Math.Cos(ang);
            var sin = Math.Sin(ang);
            // u dọc theo nét, v theo pháp tuyến.
            var u = l.OriginMm[0] * cos + l.OriginMm[1] * sin;
            var v = l.OriginMm[0] * -sin + l.OriginMm[1] * cos;
            var rows = Math.Floor(v / l.SpacingMm);
            v -= rows * l.SpacingMm;
            u -= rows * l.StaggerMm;
            var period = l.DashesMm.Sum(d => Math.Abs(d) < 1e-9 ? DotMm : Math.Abs(d));
            u = period > 1e-6 ? u - Math.Floor(u / period) * period : 0;
            return new[] { u * cos + v * -sin, u * sin + v * cos };
        }

        /// <summary>Chuỗi nét/khoảng hở (dương là nét, âm là hở, 0 là chấm) sang đoạn của FillGrid:
        /// gộp cùng dấu, bắt đầu bằng nét, số đoạn chẵn.</summary>
        private static List<double> Segments(List<double> dashes)
        {
            // Merges consecutive entries of the same sign, counting zero as a dot of DotMm. A
            // leading gap is moved to the end, an odd count folds the last run into the first, and
            // a single run means a continuous line, returned as no segments. Dashes 5, -2, 3 give
            // runs 5, 2, 3 and then 8, 2; dashes -3, 5 give 5, 3.
            var runs = new List<double>();
            bool? lastPen = null;
            foreach (var d in dashes)
            {
                var pen = d >= 0;
                var len = Math.Abs(d) < 1e-9 ? DotMm : Math.Abs(d);
                if (lastPen == pen) runs[runs.Count - 1] += len;
                else runs.Add(len);
                lastPen = pen;
            }
            if (runs.Count == 0) return new List<double>();
            if (dashes[0] < 0)
            {
                var lead = runs[0];
                runs.RemoveAt(0);
                if (runs.Count % 2 == 1) runs.Add(lead);
                else runs[runs.Count - 1] += lead;
            }
            if (runs.Count == 1) return new List<double>();
            if (runs.Count % 2 == 1)
            {
                runs[0] += runs[runs.Count - 1];
                runs.RemoveAt(runs.Count - 1);
            }
            return runs.Select(v => MmToFt(v)).ToList();
        }

        private static string Rgb(int[] c)
        {
            // Colours become six hex digits; a null or short array gives "000".
            if (c != null && c.Length >= 3) return string.Format("{0:x2}{1:x2}{2:x2}", c[0], c[1], c[2]);
            return "000";
        }

        private static Color ToColor(int[] c)
        {
            // Fewer than three components give black; components are cast directly to bytes.
            if (c.Length < 3) return new Color(0, 0, 0);
            return new Color((byte)c[0], (byte)c[1], (byte)c[2]);
        }

        /// <summary>FNV-1a 32 bit: cùng chuỗi cho cùng mã ở mọi lần chạy.</summary>
        private static int StableHash(string s)
        {
            // XORs each UTF-16 code unit into the hash and multiplies by the FNV prime, starting
            // from the FNV offset basis; unlike string.GetHashCode the result does not depend on
            // the process.
            var h = unchecked((int)2166136261);
            foreach (var ch in s)
                h = (h ^ ch) * 16777619;
            return h;
        }

        /// <summary>
        /// Curves at or below this length are skipped or dropped before Revit is asked to create
        /// them.
        /// </summary>
        private double ShortTol => _doc.Application.ShortCurveTolerance;

        private GraphicsStyle LineStyle(Func<string, bool> name)
        {
            // Returns the projection style of the first Lines subcategory whose name passes the
            // test, or null when none does.
            var lines = Category.GetCategory(_doc, BuiltInCategory.OST_Lines);
            if (lines == null) return null;
            foreach (Category sub in lines.SubCategories)
                if (name(sub.Name)) return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            return null;
        }

        private ElementId TextType(string font, double paperMm)
        {
            // Paper height defaults to 2.5 mm. The name encodes font, weight and size, such as
            // "QUALEZA Arial đậm 3.5mm", and is cached; a type found by that name, or duplicated
            // from the default text type, gets size, font, bold and background set once per run.
            if (paperMm <= 0) paperMm = 2.5;
            (font, var bold) = FamilyFactory.ParseFont(font);
            var name = string.Format("QUALEZA {0}{1} {2:0.##}mm", font, bold ? " đậm" : "", paperMm);
            if (_textTypes.TryGetValue(name, out var id)) return id;
            var types = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            var type = types.FirstOrDefault(x => x.Name == name)
                    ?? (TextNoteType)((_doc.GetElement(_doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType
                                       ?? types.First()).Duplicate(name));
            type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(MmToFt(paperMm));
            type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(font);
            type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(bold ? 1 : 0);
            type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
            _textTypes[name] = type.Id;
            return type.Id;
        }

        private void Arrowhead(View view, XYZ tip, XYZ toward, double sizeFt, FilledRegionType solid)
        {
            // Draws a filled triangle: the tip, and a base sizeFt back toward the second point
            // with half-width sizeFt / 6, so a 250 mm arrow is about 83 mm wide; nothing is drawn
            // for coincident points or without a solid type.
            if (solid == null || tip.DistanceTo(toward) < 1e-6) return;
            var dir = (toward - tip).Normalize();
            var side = _draw.BasisZ.CrossProduct(dir);
            var back = tip + dir * sizeFt;
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(tip, back + side * sizeFt / 6),
                Line.CreateBound(back + side * sizeFt / 6, back - side * sizeFt / 6),
                Line.CreateBound(back - side * sizeFt / 6, tip),
            });
            FilledRegion.Create(_doc, solid.Id, view.Id, new List<CurveLoop> { loop });
        }

        /// <summary>Dim bám mặt cấu kiện khi tìm được và đo đúng; còn lại bám điểm tự do.</summary>
        private void MakeDimension(View view, RevitDimension dim, double scale)
        {
            // Only linear and aligned dimensions with at least two points are drawn. A linear one
            // uses its given direction; an aligned one, or one without a direction, runs from the
            // first to the last point. Points are projected on that direction, the line spans the
            // extremes shifted by OffsetMm along the drawing normal, and points that all project
            // to one spot give no dimension.
            if (!(dim.Kind == "Linear" || dim.Kind == "Aligned") || dim.PointsMm.Count < 2) return;
            var origin = D(dim.PointsMm[0]);
            var dir = dim.Kind != "Aligned" && dim.Direction.Length >= 2
                ? _draw.OfVector(new XYZ(dim.Direction[0], dim.Direction[1], 0))
                : D(dim.PointsMm[dim.PointsMm.Count - 1]) - origin;
            if (dir.GetLength() < 1e-9) return;
            dir = dir.Normalize();
            var normal = _draw.BasisZ.CrossProduct(dir);
            double min = double.MaxValue, max = double.MinValue;
            foreach (var pm in dim.PointsMm)
            {
                var t = (D(pm) - origin).DotProduct(dir);
                min = Math.Min(min, t);
                max = Math.Max(max, t);
            }
            if (max - min < 1e-6) return;
            var at = origin + normal * MmToFt(dim.OffsetMm);
            var line = Line.CreateBound(at + dir * min, at + dir * max);
            Dimension made = null;
            var bound = 0;
            // In plans and sections each point first tries an element face or grid; that attempt
            // runs in a sub-transaction, and a reference repeated by stable representation is used
            // once, later copies getting free points.
            var modelView = view is ViewPlan || view is ViewSection;
            var refs = dim.PointsMm.Select(pm => modelView ? ElementReferenceAt(view, D(pm), dir) : null).ToList();
            if (refs.Any(r => r != null))
            {
                try
                {
                    using var sub = new SubTransaction(_doc);
                    sub.Start();
                    var seen = new HashSet<string>();
                    var arr = new ReferenceArray();
                    for (var i = 0; i < dim.PointsMm.Count; i++)
                    {
                        var r = refs[i];
                        var stable = r != null ? SafeStable(r) : null;
                        if (r != null && stable != null && seen.Add(stable))
                        {
                            arr.Append(r);
                            bound++;
                        }
                        else arr.Append(FreePoint(view, D(dim.PointsMm[i]), normal, scale));
                    }
                    // The bound dimension is regenerated and measured; if its gaps differ from the
                    // package points by more than 1 mm it is rolled back and rebuilt on free
                    // points, as are dimensions Revit refuses.
                    made = _doc.Create.NewDimension(view, line, arr);
                    _doc.Regenerate();
                    var mismatch = MeasureMismatch(made, dim, dir);
                    if (mismatch != null)
                    {
                        sub.RollBack();
                        Log.Add($"  dim {dim.Id}: bám cấu kiện đo ra {mismatch}, dùng điểm tự do");
                        made = null;
                        bound = 0;
                    }
                    else sub.Commit();
                }
                catch (Exception e)
                {
                    Log.Add($"  dim {dim.Id}: Revit không nhận mặt cấu kiện ({e.Message}), dùng điểm tự do");
                    made = null;
                    bound = 0;
                }
            }
            if (made == null)
            {
                var free = new ReferenceArray();
                foreach (var pm in dim.PointsMm) free.Append(FreePoint(view, D(pm), normal, scale));
                made = _doc.Create.NewDimension(view, line, free);
            }
            // DimsBound counts references bound to elements and DimPoints all points, so their
            // ratio shows how many points snapped. Override text goes on every segment, or on the
            // single value when there are no segments.
            MadeDims.Add(made.Id);
            DimsBound += bound;
            DimPoints += dim.PointsMm.Count;
            if (string.IsNullOrWhiteSpace(dim.OverrideText)) return;
            if (made.NumberOfSegments == 0)
            {
                made.ValueOverride = dim.OverrideText;
                return;
            }
            foreach (DimensionSegment seg in made.Segments) seg.ValueOverride = dim.OverrideText;
        }

        /// <summary>So các khoảng dim đo được với khoảng giữa các điểm gốc; khớp (sai ≤ 1 mm) thì trả null.</summary>
        private string MeasureMismatch(Dimension d, RevitDimension dim, XYZ dir)
        {
            // Expected gaps are differences between sorted projections, with zero gaps from
            // repeated points dropped; both lists are sorted before comparing within 1 mm. Points
            // at 0, 3000, 3000, 6000 mm expect 3000 and 3000, and a measurement of 2990 and 3000
            // returns "2990/3000 thay vì 3000/3000".
            var along = dim.PointsMm.Select(pm => D(pm).DotProduct(dir)).OrderBy(t => t).ToList();
            var expected = new List<double>();
            for (var i = 1; i < along.Count; i++) expected.Add(along[i] - along[i - 1]);
            var measured = d.NumberOfSegments != 0
                ? d.Segments.Cast<DimensionSegment>().Select(sg => sg.Value.GetValueOrDefault()).ToList()
                : new List<double> { d.Value.GetValueOrDefault() };
            expected.RemoveAll(w => w < 1e-6);
            measured.RemoveAll(g => g < 1e-6);
            expected.Sort();
            measured.Sort();
            if (expected.Count == measured.Count && expected.Zip(measured, (a, b) => Math.Abs(a - b)).All(x => x <= OneMmFt))
                return null;
            return string.Join("/", measured.Select(g => string.Format("{0:0}", g * MmPerFoot)))
                   + " thay vì "
                   + string.Join("/", expected.Select(w => string.Format("{0:0}", w * MmPerFoot)));
        }

        public int DimsBound { get; private set; }
        public int DimPoints { get; private set; }

        /// <summary>Điểm tự do cho dim: một nét chi tiết ngắn vuông góc hướng dim, kiểu nét ẩn nếu có.</summary>
        private Reference FreePoint(View view, XYZ p, XYZ n, double scale)
        {
            var invisible = LineStyle(x => x.Contains("Invisible", StringComparison.OrdinalIgnoreCase));
            var half = MmToFt(1 * scale);
            var curve = _doc.Create.NewDetailCurve(view, Line.CreateBound(p - n * half, p + n * half));
            if (invisible != null) curve.LineStyle = invisible;
            return curve.GeometryCurve.Reference;
        }

        private string SafeStable(Reference r)
        {
            // A failing conversion returns null, so that reference is replaced by a free point.
            try { return r.ConvertToStableRepresentation(_doc); }
            catch { return null; }
        }

        /// <summary>Mặt cấu kiện hoặc trục song song với điểm dim, lệch không quá 1 mm; trục được ưu tiên.</summary>
        private Reference ElementReferenceAt(View view, XYZ p, XYZ dir)
        {
            // Considers only targets whose normal is parallel to the dimension direction within a
            // cosine of 0.9999, about 0.8°, and whose plane is within 1 mm of the point; faces
            // must also contain the point along their extent, grids need not. Adding 1 to face
            // scores makes any qualifying grid win over every face.
            DimTarget best = null;
            var bestScore = double.MaxValue;
            foreach (var t in DimTargets(view))
            {
                if (Math.Abs(t.Normal.DotProduct(dir)) < 0.9999) continue;
                var off = Math.Abs((p - t.Origin).DotProduct(t.Normal));
                if (off > OneMmFt) continue;
                var along = (p - t.Origin).DotProduct(t.Along);
                if (!t.Grid && (along < t.Min - OneMmFt || along > t.Max + OneMmFt)) continue;
                var score = off + (t.Grid ? 0 : 1);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = t;
                }
            }
            return best?.Ref;
        }

        /// <summary>
        /// Các đích bám dim của một view, tính một lần rồi giữ trong _dimTargets: mặt phẳng của cấu
        /// kiện model mà view thấy (pháp tuyến, một điểm, trục nằm trong mặt và trong mặt phẳng view,
        /// khoảng mặt dọc trục) và các trục lưới.
        /// </summary>
        private List<DimTarget> DimTargets(View view)
        {
            if (_dimTargets.TryGetValue(view.Id, out var cached)) return cached;
            var list = new List<DimTarget>();
            var opts = new Options { ComputeReferences = true, View = view };
            foreach (var el in new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType())
            {
                if (el is Grid grid)
                {
                    if (!(grid.Curve is Line gl)) continue;
                    var d = gl.Direction.Normalize();
                    var n = d.CrossProduct(XYZ.BasisZ);
                    if (n.GetLength() < 1e-9) continue;
                    list.Add(new DimTarget(new Reference(grid), n.Normalize(), gl.GetEndPoint(0), d, 0, gl.Length, true));
                    continue;
                }
                if (el is View || el.ViewSpecific || el.Category?.CategoryType != CategoryType.Model) continue;
                var geo = el.get_Geometry(opts);
                if (geo == null) continue;
                foreach (var solid in Solids(geo))
                    foreach (Face f in solid.Faces)
                    {
                        if (!(f is PlanarFace pf) || pf.Reference == null) continue;
                        // Trục dọc mặt nằm trong mặt phẳng view; mặt song song với view thì bỏ.
                        var along = pf.FaceNormal.CrossProduct(view.ViewDirection);
                        if (along.GetLength() < 1e-9) continue;
                        along = along.Normalize();
                        double min = double.MaxValue, max = double.MinValue;
                        foreach (var loop in pf.GetEdgesAsCurveLoops())
                            foreach (var c in loop)
                                foreach (var q in new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                                {
                                    var a = (q - pf.Origin).DotProduct(along);
                                    min = Math.Min(min, a);
                                    max = Math.Max(max, a);
                                }
                        if (min > max) continue;
                        list.Add(new DimTarget(pf.Reference, pf.FaceNormal, pf.Origin, along, min, max, false));
                    }
            }
            _dimTargets[view.Id] = list;
            return list;
        }

        private static IEnumerable<Solid> Solids(GeometryElement geo)
        {
            // Yields only top-level solids with faces; geometry nested in instances is not
            // expanded.
            foreach (var obj in geo)
                if (obj is Solid s && s.Faces.Size > 0)
                    yield return s;
        }

        /// <summary>Tag cấu kiện nếu có family tag; không thì ghi chú chữ, có đường dẫn khi có điểm đích.</summary>
        private void MakeTag(View view, RevitTag tag)
        {
            // For an element found by uid, the text is written to its Mark and a category tag
            // placed at the head, with a leader when a target exists; the target only switches the
            // leader on. When tagging throws, or the element is unknown, a text note with an arc
            // leader ending at the target is used, and blank text then draws nothing.
            var head = D(tag.HeadMm);
            var target = tag.TargetMm != null ? D(tag.TargetMm) : null;
            if (tag.ElementId != null && FindTagged<Element>(tag.ElementId) is { } el)
            {
                if (!string.IsNullOrWhiteSpace(tag.Text))
                    el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(tag.Text);
                try
                {
                    IndependentTag.Create(_doc, view.Id, new Reference(el), target != null,
                        TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, head);
                    return;
                }
                catch (Exception e)
                {
                    Log.Add("  tag " + tag.Text + ": không có tag family cho " + el.Category?.Name + " (" + e.Message + "), dùng ghi chú");
                }
            }
            if (string.IsNullOrWhiteSpace(tag.Text)) return;
            var note = TextNote.Create(_doc, view.Id, head, tag.Text, new TextNoteOptions(TextType("Arial", tag.PaperHeightMm)));
            if (target != null) note.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R).End = target;
        }

        // ================= Sheet =================

        private ElementId EnsureSheet(RevitSheet sh)
        {
            // A tagged sheet is reused with its title block. A new one uses the prepared title
            // block, otherwise the first block whose names contain the paper size and not "Cover",
            // then any non-cover block, then any; InvalidElementId is passed when the project has
            // none.
            var sheet = FindTagged<ViewSheet>(sh.Id);
            if (sheet == null && !string.IsNullOrEmpty(sh.TitleBlockName)
                && _titleBlocks.TryGetValue(sh.TitleBlockName, out var tbId) && tbId != null)
            {
                if (_doc.GetElement(tbId) is FamilySymbol tb && !tb.IsActive) tb.Activate();
                sheet = ViewSheet.Create(_doc, tbId);
            }
            if (sheet == null)
            {
                var blocks = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .Cast<FamilySymbol>().ToList();
                var block = blocks.FirstOrDefault(b =>
                                (b.FamilyName + " " + b.Name).Contains(sh.PaperSize, StringComparison.OrdinalIgnoreCase)
                                && !b.Name.Contains("Cover", StringComparison.OrdinalIgnoreCase))
                         ?? blocks.FirstOrDefault(b => !b.Name.Contains("Cover", StringComparison.OrdinalIgnoreCase))
                         ?? blocks.FirstOrDefault();
                sheet = ViewSheet.Create(_doc, block?.Id ?? ElementId.InvalidElementId);
            }
            TagElement(sheet, sh.Id);
            sheet.SheetNumber = Clean(sh.Code);
            sheet.Name = Clean(sh.Name);
            // Regenerating makes the outline reflect the title block before viewport positions are
            // computed.
            _doc.Regenerate();
            var outline = sheet.Outline;
            var width = outline.Max.U - outline.Min.U;
            var height = outline.Max.V - outline.Min.V;
            // Khung tên đúng khổ giấy thì đặt theo mm; lệch khổ thì co giãn theo tỉ lệ.
            var sameSize = Math.Abs(width * MmPerFoot - sh.PaperWidthMm) < 5 && Math.Abs(height * MmPerFoot - sh.PaperHeightMm) < 5;
            foreach (var vp in sh.Viewports)
            {
                // Only views built in this run can be placed, and Revit refuses views already on a
                // sheet, so on a re-import viewports placed before are skipped and keep their
                // position.
                if (!_viewsByUid.TryGetValue(vp.ViewId, out var viewId) || viewId == null
                    || !Viewport.CanAddViewToSheet(_doc, sheet.Id, viewId)) continue;
                // Within 5 mm in both directions counts as the same size and positions are taken
                // in millimetres; otherwise they scale, so on an 841 mm wide package sheet with a
                // 594 mm wide outline, a centre at x 420.5 mm lands 297 mm from the outline's left
                // edge.
                var x = vp.CenterOnSheetMm[0];
                var y = vp.CenterOnSheetMm[1];
                var center = sameSize || width < 1e-6 || sh.PaperWidthMm < 1
                    ? new XYZ(outline.Min.U + MmToFt(x), outline.Min.V + MmToFt(y), 0)
                    : new XYZ(outline.Min.U + width * x / sh.PaperWidthMm, outline.Min.V + height * y / sh.PaperHeightMm, 0);
                var view = (View)_doc.GetElement(viewId);
                // The view is cropped before its viewport is created, and a cropped viewport's box
                // is set back to the computed centre after regeneration.
                var cropped = CropToFrame(view, vp);
                var port = Viewport.Create(_doc, sheet.Id, viewId, center);
                // Each viewport is switched to the shared no-title type when one is available.
                var noTitle = NoTitleViewportType(port);
                if (noTitle != ElementId.InvalidElementId && port.GetTypeId() != noTitle) port.ChangeTypeId(noTitle);
                if (cropped)
                {
                    _doc.Regenerate();
                    port.SetBoxCenter(center);
                }
            }
            PopulateAnnotations(sheet, sh.Annotations);
            return sheet.Id;
        }

        /// <summary>Loại viewport không hiện tiêu đề; chưa có thì chép từ loại của viewport đang đặt.</summary>
        private ElementId NoTitleViewportType(Viewport port)
        {
            // Reuses an element type with that name that has a show-label parameter, otherwise
            // duplicates the current viewport's type, and turns the label off. InvalidElementId is
            // cached when neither works, so the search is not repeated.
            if (_noTitleType != null) return _noTitleType;
            var type = new FilteredElementCollector(_doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                .FirstOrDefault(t => t.Name == "QUALEZA - Không tiêu đề" && t.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL) != null);
            if (type == null && _doc.GetElement(port.GetTypeId()) is ElementType current)
                type = current.Duplicate("QUALEZA - Không tiêu đề");
            var showLabel = type?.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL);
            if (showLabel != null && !showLabel.IsReadOnly && showLabel.AsInteger() != 0) showLabel.Set(0);
            _noTitleType = type?.Id ?? ElementId.InvalidElementId;
            return _noTitleType;
        }

        /// <summary>Cắt view theo khung viewport trên giấy, tâm theo tâm vùng gốc.</summary>
        private bool CropToFrame(View view, RevitViewport vp)
        {
            // Skipped for drafting, sheet and 3D views, for viewports without a source centre and
            // for sizes under 1 mm. The view takes the viewport's scale, and the crop is centred
            // on the source centre mapped through the section frame into crop coordinates,
            // extending half the paper size times the scale each way: a 200 × 150 mm viewport at
            // 1:50 crops 10000 × 7500 mm. Annotation crop is on and the border hidden.
            var src = vp.SourceCenterMm;
            if (src == null || src.Length < 2 || view is ViewDrafting || view is ViewSheet || view is View3D
                || vp.SizeOnSheetMm.Length < 2 || vp.SizeOnSheetMm[0] < 1 || vp.SizeOnSheetMm[1] < 1) return false;
            double scale = Math.Max(vp.Scale, 1);
            view.Scale = (int)scale;
            var crop = view.CropBox;
            var draw = _viewDraw.TryGetValue(view.Id, out var t) ? t : Transform.Identity;
            var c = crop.Transform.Inverse.OfPoint(draw.OfPoint(new XYZ(MmToFt(src[0]), MmToFt(src[1]), 0)));
            var halfW = MmToFt(vp.SizeOnSheetMm[0] * scale) / 2;
            var halfH = MmToFt(vp.SizeOnSheetMm[1] * scale) / 2;
            crop.Min = new XYZ(c.X - halfW, c.Y - halfH, crop.Min.Z);
            crop.Max = new XYZ(c.X + halfW, c.Y + halfH, crop.Max.Z);
            view.CropBox = crop;
            view.CropBoxActive = true;
            view.CropBoxVisible = false;
            view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.Set(1);
            return true;
        }

        // ================= Tiện ích =================

        private ElementId ResolveLevelId(string levelUid)
        {
            // Unknown uids fall back to the first level the map enumerates, and an empty map gives
            // InvalidElementId.
            if (_levelsByUid.TryGetValue(levelUid, out var id) && id != null) return id;
            return _levelsByUid.Values.FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        /// <summary>Đoạn thẳng, hoặc cung khi bulge khác 0 (điểm giữa cung lệch khỏi trung điểm dây một đoạn bulge × nửa dây).</summary>
        private static Curve BuildCurve2d(double[] startMm, double[] endMm, double bulge, double zMm)
        {
            // perp is the chord turned 90° counter-clockwise with the chord's length, so the arc
            // passes the midpoint moved by bulge × half the chord: from (0, 0) to (4000, 0) with
            // bulge 0.5 it passes (2000, -1000). Positive bulge puts the arc to the right of the
            // start-to-end direction.
            var s = Pt2Mm(startMm, zMm);
            var e = Pt2Mm(endMm, zMm);
            if (Math.Abs(bulge) < 1e-6) return Line.CreateBound(s, e);
            var mid = (s + e) * 0.5;
            var chord = e - s;
            var perp = new XYZ(-chord.Y, chord.X, 0);
            return Arc.Create(s, e, mid - perp * (0.5 * bulge));
        }

        /// <summary>Vòng kín từ các điểm mm, bỏ điểm trùng liên tiếp và điểm cuối trùng điểm đầu.</summary>
        private static CurveLoop BuildClosedLoop(List<double[]> ptsMm, double zMm, double minFt = 1e-4)
        {
            // Points within minFt of the previous one, and closing points within minFt of the
            // first, are dropped; the default 1e-4 ft is about 0.03 mm. Fewer than three remaining
            // points give an empty loop instead of an exception.
            var pts = new List<XYZ>();
            foreach (var p in ptsMm)
            {
                var xyz = Pt2Mm(p, zMm);
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(xyz) > minFt) pts.Add(xyz);
            }
            while (pts.Count > 1 && pts[pts.Count - 1].DistanceTo(pts[0]) <= minFt)
                pts.RemoveAt(pts.Count - 1);
            var loop = new CurveLoop();
            for (var i = 0; pts.Count >= 3 && i < pts.Count; i++)
                loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            return loop;
        }

        /// <summary>Đặt tên; trùng tên thì thêm mã phần tử.</summary>
        private static void TrySetName(Element el, string name)
        {
            // Revit rejects some names, for example one already used by another element of the
            // kind; the retry appends the element id, as in "Level 1 (312)", and a second failure
            // leaves the name unchanged.
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                el.Name = name;
            }
            catch
            {
                try { el.Name = $"{name} ({el.Id.Value})"; }
                catch { }
            }
        }

        /// <summary>
        /// Candidate dimension target: the reference, its plane normal and a point on it, an
        /// in-plane axis with the face's extent along it in feet, and whether it is a grid, which
        /// ElementReferenceAt prefers and does not range-check.
        /// </summary>
        private sealed record DimTarget(Reference Ref, XYZ Normal, XYZ Origin, XYZ Along, double Min, double Max, bool Grid);
    }
}
