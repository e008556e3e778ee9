/*
 * Imports an exported JSON package when Revit starts with its path in the QUALEZA_OPEN
 * environment variable. Register checks and clears the variable, keeps the path in _package and
 * waits for the first Idling event. OnIdling deserialises the package and opens the sibling .rvt
 * or starts a new metric project. It then runs RevitBuilder.BuildOrUpdate, saves the file, writes
 * a UTF-8 log beside the package and shows a dialog with counts or the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Qualeza.RevitAddin
{
    /// <summary>
    /// Nhập file bản vẽ đã xuất (<c>.vnrevit</c>) khi Revit được mở bằng nó (file liên kết đa đuôi hoặc
    /// nấc "mở bằng Revit"). Nếu đã có cùng tên .rvt bên cạnh, cập nhật thay vì tạo mới, rồi mở file
    /// Revit và thả nhật ký bên cạnh - nhật ký là đường dự phòng hữu hiệu khi đang kill/restart Revit.
    /// </summary>
    internal static class OpenRun
    {
        /// <summary>
        /// Set by Register and read once by OnIdling.
        /// </summary>
        private static string _package;

        public static void Register(UIControlledApplication app)
        {
            _package = Environment.GetEnvironmentVariable("QUALEZA_OPEN");
            if (string.IsNullOrWhiteSpace(_package) || !File.Exists(_package)) return;
            // gỡ env var ngay: Revit có thể có vài instance, dọn chống chạy lại lần 2 trên instance có env hờ
            Environment.SetEnvironmentVariable("QUALEZA_OPEN", null);
            // The work waits for Idling because opening, creating and saving documents need a
            // UIApplication, which Register does not get.
            app.Idling += OnIdling;
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            if (!(sender is UIApplication app)) return;
            // Unsubscribing first means the import runs only once, on the first idle.
            app.Idling -= OnIdling;

            string package = _package;
            // For C:\x\Nha.vnrevit the target is C:\x\Nha.rvt and the log is
            // C:\x\Nha-revit-nhat-ky.txt.
            string target = Path.ChangeExtension(package, ".rvt");
            string log = Path.Combine(Path.GetDirectoryName(package), Path.GetFileNameWithoutExtension(package) + "-revit-nhat-ky.txt");
            var lines = new List<string>();
            string msg;
            try
            {
                RevitPackage p = JsonSerializer.Deserialize<RevitPackage>(File.ReadAllText(package))
                                 ?? throw new InvalidOperationException("Không đọc được file .vnrevit");
                // An existing .rvt beside the package is opened and updated in place; otherwise a
                // new project is created from the metric template.
                bool refreshExisting = File.Exists(target);
                Document doc = refreshExisting
                    ? app.OpenAndActivateDocument(target).Document
                    : app.Application.NewProjectDocument(AutoRun.MetricTemplate(app.Application));
                var builder = new RevitBuilder(doc) { PackagePath = package };
                RevitImportSummary s = builder.BuildOrUpdate(p);
                if (refreshExisting)
                {
                    doc.Save();
                }
                else
                {
                    // A new project is saved to the target path with overwrite allowed, then
                    // opened and activated so the user sees it.
                    doc.SaveAs(target, new SaveAsOptions { OverwriteExistingFile = true });
                    app.OpenAndActivateDocument(target);
                }
                // Each count shows built versus listed, such as "Tường 12/14" when 12 of 14 walls
                // were made.
                msg = (refreshExisting ? "Đã cập nhật " : "Đã tạo ") + Path.GetFileName(target) + " từ QUALEZA.\n\n"
                    + $"Tường {s.Walls}/{p.Walls.Count} · Cửa {s.Openings}/{p.Openings.Count} · Sàn {s.Floors}/{p.Floors.Count} · Mái {s.Roofs}/{p.Roofs.Count}\n"
                    + $"Cột {s.Columns}/{p.Columns.Count} · Dầm {s.Beams}/{p.Beams.Count} · Cầu thang {s.Stairs}/{p.Stairs.Count} · Phòng {s.Rooms}/{p.Rooms.Count}\n"
                    + $"View {s.Views}/{p.Views.Count} · Sheet {s.Sheets}/{p.Sheets.Count}";
                lines.Add(msg);
                lines.Add("");
                lines.AddRange(builder.Log);
            }
            catch (Exception ex)
            {
                // On failure the dialog shows only the message, while the log gets the full
                // exception text.
                msg = "Không nhập được file QUALEZA: " + ex.Message;
                lines.Add(msg);
                lines.Add(ex.ToString());
            }
            // The BOM keeps the Vietnamese text readable; only an IOException is swallowed, and
            // the dialog appears either way.
            try { File.WriteAllLines(log, lines, new UTF8Encoding(true)); } catch (IOException) { }
            TaskDialog.Show("QUALEZA", msg + "\n\nNhật ký: " + log);
        }
    }
}
