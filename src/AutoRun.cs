/*
 * Runs an import without user input once Revit first goes idle, but only when the
 * QUALEZA_AUTO_IMPORT environment variable is set. Register hooks the Idling and DialogBoxShowing
 * events. OnIdling runs Run a single time and collects its log lines, then writes them to the
 * output folder and reopens the saved model. The dialog handler answers every dialog until
 * _finished is set. ModelBox, CheckOpeningCuts, MaterialImages, Make3dView, Inventory,
 * MetricTemplate and Safe are static helpers that take a document or application and return log
 * lines, paths or views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Visual;
using System.Text;

namespace Qualeza.RevitAddin
{
    /// <summary>
    /// CHẠY HOÀN TOÀN TỰ ĐỘNG, KHÔNG BẤM NÚT: khi biến môi trường QUALEZA_AUTO_IMPORT trỏ đến gói nhập,
    /// bộ này tự đóng các hộp thoại, chạy Run khi Revit rảnh, ghi nhật ký vào thư mục xuất
    /// rồi mở lại file mẫu đã lưu và ghi xong.txt.
    /// </summary>
    internal static partial class AutoRun
    {
        /// <summary>
        /// Output folder shared by both event handlers; it stays empty unless Register finds the
        /// import variable set.
        /// </summary>
        static string _outDir = "";

        static string _package;
        /// <summary>
        /// _started makes the idle work run once; _finished tells the dialog handler to stop
        /// answering dialogs.
        /// </summary>
        static bool _started, _finished;

        public static void Register(UIControlledApplication app)
        {
            _package = Environment.GetEnvironmentVariable("QUALEZA_AUTO_IMPORT");
            // With no package set, no handlers are attached, so Revit behaves normally.
            if (string.IsNullOrWhiteSpace(_package))
            {
                return;
            }
            // QUALEZA_AUTO_OUT overrides the output folder; otherwise logs go beside the package
            // file.
            _outDir = Environment.GetEnvironmentVariable("QUALEZA_AUTO_OUT") ?? Path.GetDirectoryName(_package);
            Directory.CreateDirectory(_outDir);
            app.Idling += OnIdling;
            app.DialogBoxShowing += (_, e) =>
            {
                if (_finished)
                {
                    return;
                }
                // Each dialog id is appended to hop-thoai.txt, so unexpected prompts can be
                // identified afterwards.
                File.AppendAllText(Path.Combine(_outDir, "hop-thoai.txt"), e.DialogId + "\n");
                // Task dialogs are closed, and any other dialog is accepted with Ok, so no dialog
                // waits for a click.
                if (e is TaskDialogShowingEventArgs)
                {
                    e.OverrideResult((int)TaskDialogResult.Close);
                }
                else
                {
                    e.OverrideResult((int)TaskDialogResult.Ok);
                }
            };
        }

        static void OnIdling(object sender, IdlingEventArgs e)
        {
            // The flag is set before Run and the handler is unsubscribed, so later idle ticks
            // cannot start a second run.
            if (_started || !(sender is UIApplication uiapp))
            {
                return;
            }
            _started = true;
            uiapp.Idling -= OnIdling;

            var log = new List<string>();
            string savePath = Path.Combine(_outDir, "mau-revit.rvt");
            try
            {
                Run(uiapp, log, savePath);
            }
            catch (System.Exception ex)
            {
                log.Add("LỖI DỪNG: " + ex);
            }
            // The log is written with a UTF-8 byte order mark, which keeps the Vietnamese text
            // readable; it is written even if Run threw, because the catch only records the
            // exception.
            File.WriteAllLines(Path.Combine(_outDir, "nhat-ky.txt"), log, new UTF8Encoding(true));
            // _finished is set before reopening, so dialogs raised while the saved model opens are
            // no longer auto-answered.
            _finished = true;
            try
            {
                if (File.Exists(savePath))
                {
                    uiapp.OpenAndActivateDocument(savePath);
                }
            }
            catch (System.Exception ex)
            {
                File.AppendAllText(Path.Combine(_outDir, "nhat-ky.txt"), "Không mở lại được: " + ex.Message + "\n");
            }
            // xong.txt is written last with a sortable timestamp and marks that the whole sequence
            // is done.
            File.WriteAllText(Path.Combine(_outDir, "xong.txt"), DateTime.Now.ToString("s"));
        }

        /// <summary>
        /// Dựng mô hình từ gói: dự án mới từ template metric, nhập gói, ghi số lượng và lỗi, danh mục
        /// template, ảnh vật liệu, bốn view 3D góc, kiểm tra cửa đục tường, rồi lưu ra savePath.
        /// </summary>
        static void Run(UIApplication uiapp, List<string> log, string savePath)
        {
            Document doc = uiapp.Application.NewProjectDocument(MetricTemplate(uiapp.Application));
            Inventory(doc, log);

            RevitPackage p = System.Text.Json.JsonSerializer.Deserialize<RevitPackage>(File.ReadAllText(_package))
                             ?? throw new InvalidOperationException("Không đọc được file .vnrevit");
            var builder = new RevitBuilder(doc) { PackagePath = _package };
            RevitImportSummary s = builder.BuildOrUpdate(p);
            log.Add("== ĐÃ DỰNG ==");
            log.Add($"Tường {s.Walls}/{p.Walls.Count} · Cửa {s.Openings}/{p.Openings.Count} · Sàn {s.Floors}/{p.Floors.Count} · Mái {s.Roofs}/{p.Roofs.Count}");
            log.Add($"Cột {s.Columns}/{p.Columns.Count} · Dầm {s.Beams}/{p.Beams.Count} · Cầu thang {s.Stairs}/{p.Stairs.Count} · Phòng {s.Rooms}/{p.Rooms.Count}");
            log.Add($"View {s.Views}/{p.Views.Count} · Sheet {s.Sheets}/{p.Sheets.Count}");
            log.AddRange(builder.Log);

            // Ảnh vật liệu được chép ra thư mục xuất, tên file theo tên vật liệu.
            log.Add("== ẢNH VẬT LIỆU ==");
            string textures = Path.Combine(Path.GetDirectoryName(_package), Path.GetFileNameWithoutExtension(_package) + "-textures");
            foreach (string line in MaterialImages(doc))
            {
                log.Add(line);
                int arrow = line.LastIndexOf(" → ", StringComparison.Ordinal);
                string file = Path.Combine(textures, line.Substring(arrow + 3));
                if (File.Exists(file))
                {
                    File.Copy(file, Path.Combine(_outDir, Safe(line.Substring(0, arrow)) + Path.GetExtension(file)), true);
                }
            }

            BoundingBoxXYZ model = ModelBox(doc, builder.Imported);
            View3D sw = Make3dView(doc, "QUALEZA 3D Tây Nam", new XYZ(1, 1, -1), model, null);
            Make3dView(doc, "QUALEZA 3D Đông Nam", new XYZ(-1, 1, -1), model, null);
            Make3dView(doc, "QUALEZA 3D Đông Bắc", new XYZ(-1, -1, -1), model, null);
            Make3dView(doc, "QUALEZA 3D Tây Bắc", new XYZ(1, -1, -1), model, null);

            log.Add("== KIỂM TRA CỬA ĐỤC TƯỜNG ==");
            log.AddRange(CheckOpeningCuts(doc, sw, builder.Imported));

            doc.SaveAs(savePath, new SaveAsOptions { OverwriteExistingFile = true });
            log.Add("Đã lưu " + savePath);
        }

        // Hộp bao của các element model (bỏ Level, Grid, View, ElementType và element không thuộc
        // nhóm Model); nếu không có element nào thì trả hộp 0..10.
        static BoundingBoxXYZ ModelBox(Document doc, IEnumerable<ElementId> ids)
        {
            // Both corners stay null until the first qualifying element, so an empty or
            // all-filtered input falls through to the default box.
            XYZ lo = null, hi = null;
            foreach (ElementId id in ids)
            {
                Element e = doc.GetElement(id);
                if (e == null || e is Level || e is Grid || e is View || e is ElementType
                    || e.Category?.CategoryType != CategoryType.Model)
                {
                    continue;
                }
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null)
                {
                    continue;
                }
                // The running box grows per axis; for example boxes (0,0,0)-(5,5,3) and
                // (2,-1,0)-(8,4,6) give (0,-1,0)-(8,5,6).
                lo = lo == null ? bb.Min : new XYZ(Math.Min(lo.X, bb.Min.X), Math.Min(lo.Y, bb.Min.Y), Math.Min(lo.Z, bb.Min.Z));
                hi = hi == null ? bb.Max : new XYZ(Math.Max(hi.X, bb.Max.X), Math.Max(hi.Y, bb.Max.Y), Math.Max(hi.Z, bb.Max.Z));
            }
            return new BoundingBoxXYZ { Min = lo ?? XYZ.Zero, Max = hi ?? new XYZ(10, 10, 10) };
        }

        /// <summary>
        /// Kiểm tra từng cửa đi/cửa sổ đã nhập có đục tường chủ hay không: bắn một tia từ ngoài mặt tường
        /// qua tâm cửa; nếu tia chạm chính tường đó trong phạm vi chiều dày thì tường chưa bị đục.
        /// Khi chưa đục, ghi thêm thông tin chẩn đoán và thử đặt lại một cửa cùng loại (rồi hoàn tác).
        /// </summary>
        static List<string> CheckOpeningCuts(Document doc, View3D view, IEnumerable<ElementId> imported)
        {
            var log = new List<string>();
            // Only walls are targets, so the ray passes through a cut opening and reports a more
            // distant wall or nothing; the view argument must be a 3D view.
            var hunter = new ReferenceIntersector(
                new ElementCategoryFilter(BuiltInCategory.OST_Walls), FindReferenceTarget.Element, view);
            foreach (FamilyInstance fi in imported.Select(doc.GetElement).OfType<FamilyInstance>()
                .Where(f => f.Host is Wall && f.Category != null
                         && (f.Category.Id.Value == (int)BuiltInCategory.OST_Doors
                          || f.Category.Id.Value == (int)BuiltInCategory.OST_Windows)))
            {
                var wall = (Wall)fi.Host;
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb == null)
                {
                    continue;
                }
                if (!(fi.Location is LocationPoint lp))
                {
                    continue;
                }
                var dir = wall.Orientation;
                var center = new XYZ(lp.Point.X, lp.Point.Y, (bb.Min.Z + bb.Max.Z) / 2);
                // Tâm được chiếu lên trục tường; với tường cong, hướng tia theo bán kính qua vị trí cửa.
                if (wall.Location is LocationCurve wallAxis)
                {
                    // The door point is given the curve's start Z before projecting, so the
                    // projection onto the wall axis works in plan.
                    IntersectionResult hit = wallAxis.Curve.Project(new XYZ(center.X, center.Y, wallAxis.Curve.GetEndPoint(0).Z));
                    if (hit != null)
                    {
                        center = new XYZ(hit.XYZPoint.X, hit.XYZPoint.Y, center.Z);
                    }
                    if (wallAxis.Curve is Arc arc)
                    {
                        // For arc walls the ray follows the radius through the projected point,
                        // because the straight wall orientation does not apply there.
                        dir = new XYZ(center.X, center.Y, arc.Center.Z).Subtract(arc.Center).Normalize();
                    }
                }
                // Half the wall thickness plus a small tolerance, in feet, gives the depth at
                // which a hit still counts as striking this wall.
                double half = wall.Width / 2 + 0.05;
                XYZ start = center.Add(dir.Multiply(3.0));
                ReferenceWithContext r = hunter.FindNearest(start, dir.Negate());
                // The ray starts 3 ft outside the axis, so a hit on the host wall within 3 + half
                // means solid wall at the opening centre. Example: width 0.66 ft gives a limit of
                // 3.38; a hit at 2.67 counts as not cut.
                bool cut = r == null || r.Proximity > 3.0 + half
                    || r.GetReference().ElementId != wall.Id;
                // The width text falls back to a parameter named "Width" and then to an empty
                // string.
                string width = fi.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsValueString()
                    ?? fi.Symbol.LookupParameter("Width")?.AsValueString() ?? "";
                if (!cut)
                {
                    BoundingBoxXYZ wallBox = wall.get_BoundingBox(null);
                    IEnumerable<string> joined = JoinGeometryUtils.GetJoinedElements(doc, wall)
                        .Select(i => doc.GetElement(i)?.Category?.Name + " " + i.Value.ToString());
                    IEnumerable<long> inserts = wall.FindInserts(true, true, true, true)
                        .Select(i => i.Value);
                    try
                    {
                        // A trial instance of the same type is placed and the transaction is
                        // rolled back, so the document is unchanged; this needs no other
                        // transaction to be open.
                        using (var tr = new Transaction(doc, "thử đặt lại cửa"))
                        {
                            tr.Start();
                            var again = doc.Create.NewFamilyInstance(lp.Point, fi.Symbol, wall,
                                (Level)doc.GetElement(fi.LevelId), StructuralType.NonStructural);
                            doc.Regenerate();
                            bool cutAgain = wall.FindInserts(true, true, true, true).Contains(again.Id);
                            log.Add($"    thử đặt lại cùng loại vào tường lúc này: {(cutAgain ? "CÓ đục" : "vẫn không đục")}; "
                                  + $"cửa cũ lúc này trong tường: {wall.FindInserts(true, true, true, true).Contains(fi.Id)}");
                            tr.RollBack();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Add("    thử đặt lại lỗi: " + ex.Message);
                    }
                    // Values are converted from internal feet to millimetres with the factor
                    // 304.8.
                    log.Add($"    tường {wall.Id} Z {wallBox?.Min.Z * 304.8:0}..{wallBox?.Max.Z * 304.8:0}, dày {wall.Width * 304.8:0}, cửa trong tường: "
                          + string.Join(",", inserts)
                          + $" (cửa này {fi.Id}), nối hình với: " + string.Join("; ", joined));
                }
                log.Add($"  {fi.Category?.Name} {fi.Symbol.FamilyName}:{fi.Symbol.Name} rộng {width} trong tường {wall.Id}: "
                      + (cut ? "đã đục" : $"LỖI: tường không bị đục (tia chạm tường ở {(r.Proximity * 304.8 - 3.0 * 304.8):0} mm)"));
            }
            return log;
        }

        static List<string> MaterialImages(Document doc)
        {
            var list = new List<string>();
            foreach (Material mat in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
            {
                // Only materials whose appearance asset name starts with "QUALEZA " are reported.
                if (mat.AppearanceAssetId == ElementId.InvalidElementId
                    || !(doc.GetElement(mat.AppearanceAssetId) is AppearanceAssetElement ar)
                    || !ar.Name.StartsWith("QUALEZA "))
                {
                    continue;
                }
                var diffuse = ar.GetRenderingAsset()
                    ?.FindByName("generic_diffuse") as AssetPropertyDoubleArray4d;
                // The texture is the single asset connected to the generic diffuse colour; without
                // a connection the material is skipped.
                Asset conn = diffuse?.NumberOfConnectedProperties > 0 ? diffuse.GetSingleConnectedAsset() : null;
                var bmp = conn?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString;
                if (bmp != null && !string.IsNullOrEmpty(bmp.Value))
                {
                    // Only the bitmap's file name is logged, not its folder.
                    list.Add($"{mat.Name} → {Path.GetFileName(bmp.Value)}");
                }
            }
            return list;
        }

        static View3D Make3dView(Document doc, string name, XYZ forward, BoundingBoxXYZ model,
            BoundingBoxXYZ cut, params BuiltInCategory[] hide)
        {
            // The view is created in its own transaction, so the caller must not hold one open.
            using (var tr = new Transaction(doc, "QUALEZA: 3D"))
            {
                tr.Start();
                // First throws if the document has no 3D view family type.
                ViewFamilyType anyVft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                View3D view = View3D.CreateIsometric(doc, anyVft.Id);
                view.Name = name;
                view.DetailLevel = ViewDetailLevel.Fine;
                // Hai góc "Tây Nam"/"Đông Bắc" hiển thị Realistic, các góc còn lại tô bóng có cạnh.
                view.DisplayStyle = (name.EndsWith("Tây Nam") || name.EndsWith("Đông Bắc"))
                    ? DisplayStyle.Realistic : DisplayStyle.ShadingWithEdges;
                // Levels and grids are always hidden; categories that are missing or cannot be
                // hidden are skipped.
                foreach (BuiltInCategory bic in new[]
                {
                    BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids,
                }.Concat(hide))
                {
                    Category c = Category.GetCategory(doc, bic);
                    if (c != null && view.CanCategoryBeHidden(c.Id))
                    {
                        view.SetCategoryHidden(c.Id, true);
                    }
                }
                forward = forward.Normalize();
                // The up vector is built from forward and world Z, so it is perpendicular to the
                // viewing direction.
                XYZ right = forward.CrossProduct(XYZ.BasisZ).Normalize();
                XYZ up = right.CrossProduct(forward);
                XYZ c0 = (model.Min + model.Max) * 0.5;
                // The eye sits 200 ft behind the model centre along the viewing direction.
                XYZ eye = c0 - forward * 200; // mọi đo đạc cắt 3D đều độc lập với khoảng cách mắt
                view.SetOrientation(new ViewOrientation3D(eye, up, forward));
                if (cut != null)
                {
                    view.SetSectionBox(cut);
                }
                doc.Regenerate();
                // Thu crop box vừa khít hình chiếu các góc của hộp cắt (hoặc hộp mô hình) trong hệ toạ độ
                // của crop box; chiều cao lấy từ đáy mô hình đến đỉnh thấp hơn giữa hai hộp.
                BoundingBoxXYZ cb = view.CropBox;
                // Box corners are mapped into crop-box coordinates, so their X and Y extents are
                // the on-screen width and height.
                var inv = cb.Transform.Inverse;
                double ul = double.MaxValue, vl = double.MaxValue, ur = double.MinValue, vr = double.MinValue;
                BoundingBoxXYZ spans = cut ?? model;
                foreach (double x in new[] { spans.Min.X, spans.Max.X })
                foreach (double y in new[] { spans.Min.Y, spans.Max.Y })
                foreach (double z in new[] { model.Min.Z, Math.Min(spans.Max.Z, model.Max.Z) })
                {
                    XYZ pc = inv.OfPoint(new XYZ(x, y, z));
                    ul = Math.Min(ul, pc.X);
                    vl = Math.Min(vl, pc.Y);
                    ur = Math.Max(ur, pc.X);
                    vr = Math.Max(vr, pc.Y);
                }
                // Example: projected spans of 40 by 20 give a margin of 2 on each side.
                double m = 0.05 * Math.Max(ur - ul, vr - vl); // đệm 5% quanh khung
                // The crop box keeps its own near and far Z; only the frame is resized.
                cb.Min = new XYZ(ul - m, vl - m, cb.Min.Z);
                cb.Max = new XYZ(ur + m, vr + m, cb.Max.Z);
                view.CropBox = cb;
                view.CropBoxActive = true;
                view.CropBoxVisible = false;
                tr.Commit();
                return view;
            }
        }

        static void Inventory(Document doc, List<string> log)
        {
            log.Add("== TEMPLATE CÓ SẴN ==");
            var wanted = new[]
            {
                ("Cửa đi", BuiltInCategory.OST_Doors),
                ("Cửa sổ", BuiltInCategory.OST_Windows),
                ("Cột KT", BuiltInCategory.OST_Columns),
                ("Cột KC", BuiltInCategory.OST_StructuralColumns),
                ("Dầm", BuiltInCategory.OST_StructuralFraming),
                ("Thiết bị VS", BuiltInCategory.OST_PlumbingFixtures),
                ("Khung tên", BuiltInCategory.OST_TitleBlocks),
            };
            foreach (var t in wanted)
            {
                var names = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                    .OfCategory(t.Item2).Cast<FamilySymbol>()
                    .Select(f => f.FamilyName + ":" + f.Name).ToList();
                // The full count is logged, but only the first eight type names are listed.
                log.Add($"{t.Item1} ({names.Count}): {string.Join(", ", names.Take(8))}");
            }
            log.Add("Loại lan can: " + string.Join(", ", new FilteredElementCollector(doc).OfClass(typeof(RailingType)).Select(t => t.Name)));
            log.Add("Loại cầu thang: " + string.Join(", ", new FilteredElementCollector(doc).OfClass(typeof(StairsType)).Select(t => t.Name)));
            log.Add("Loại mái: " + string.Join(", ", new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Select(t => t.Name)));
        }
        internal static string MetricTemplate(Autodesk.Revit.ApplicationServices.Application app)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "RVT " + app.VersionNumber, "Templates");
            // The English folder is searched first, then every subfolder, including English again.
            var dirs = new List<string> { Path.Combine(root, "English") };
            if (Directory.Exists(root))
            {
                dirs.AddRange(Directory.GetDirectories(root));
            }
            foreach (var dir in dirs)
            {
                // In each folder the multi-discipline metric template is preferred over
                // DefaultMetric.rte.
                foreach (var name in new[] { "Default-Multi-Discipline_Metric.rte", "DefaultMetric.rte" })
                {
                    var path = Path.Combine(dir, name);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            // If no metric template is found, Revit's configured default project template is
            // returned.
            return app.DefaultProjectTemplate;
        }

        static string Safe(string name)
        {
            // Each character that is invalid in a file name becomes an underscore; for example
            // "A:B" becomes "A_B".
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(ch, '_');
            }
            return name;
        }
    }
}
