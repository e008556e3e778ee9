/*
 * End-to-end tests that copy a sample package, run the host with the add-in's environment
 * variables, and check the dialogs shown, the log and the saved .rvt. OpenWithTests use
 * QUALEZA_OPEN: the model and log land beside the package, and the summary arrives as exactly one
 * dialog. AutoRunTests use QUALEZA_AUTO_IMPORT with QUALEZA_AUTO_OUT: the log, a marker file and
 * the model go to the named output folder instead.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace Qualeza.RevitAddin.Tests
{
    public class OpenWithTests
    {
        [Fact]
        public void ImportBuildsSavesAndReportsCounts()
        {
            var package = HostRun.Sample();
            var dialogs = HostRun.Start("QUALEZA_OPEN", package);

            // The model and the log are expected beside the package, with names derived from the
            // package's file name.
            var rvt = Path.ChangeExtension(package, ".rvt");
            var log = Path.Combine(Path.GetDirectoryName(package), "nha-mau-revit-nhat-ky.txt");
            Assert.Single(dialogs);
            Assert.Contains("Đã tạo nha-mau.rvt", dialogs[0].Text);
            // Counts read as built/total per kind. The 4/4 for walls must agree with the four
            // walls found in the saved model below.
            Assert.Contains("Tường 4/4 · Cửa 2/2 · Sàn 1/1 · Mái 1/1", dialogs[0].Text);
            Assert.True(File.Exists(log));
            Assert.DoesNotContain("LỖI", File.ReadAllText(log));

            var doc = HostRun.Open(rvt);
            Assert.Equal(4, HostRun.All<Wall>(doc).Count);
            // Doors are counted as family instances hosted by a wall, which leaves out any other
            // placed instances.
            Assert.Equal(2, HostRun.All<FamilyInstance>(doc).Count(f => f.Host is Wall));
            Assert.Equal("Nhà mẫu", doc.ProjectInformation.Name);
        }

        [Fact]
        public void BrokenPackageShowsTheErrorDialog()
        {
            var package = HostRun.Sample();
            // With truncated JSON, the import must fail with the error dialog and save no .rvt.
            File.WriteAllText(package, "{ \"levels\": [ ");
            var dialogs = HostRun.Start("QUALEZA_OPEN", package);

            Assert.Single(dialogs);
            Assert.StartsWith("Không nhập được file QUALEZA", dialogs[0].Text);
            Assert.False(File.Exists(Path.ChangeExtension(package, ".rvt")));
        }
    
        [Fact]
        public void SecondImportUpdatesTheSameFileInPlace()
        {
            var package = HostRun.Sample();
            // The first import creates the .rvt. The edits below then change the package, so the
            // second run has to update that file.
            HostRun.Start("QUALEZA_OPEN", package);
            HostRun.Edit(package, p =>
            {
                // Renames the second level, moves the end of the second wall, drops the second
                // opening and adds a fifth wall, T5, on the same levels and wall type.
                p["levels"][1]["name"] = "Tầng mái";
                p["walls"][1]["end_mm"] = new System.Text.Json.Nodes.JsonArray(6000, 5000);
                p["openings"].AsArray().RemoveAt(1);
                p["walls"].AsArray().Add(System.Text.Json.Nodes.JsonNode.Parse(
                    "{\"id\":\"T5\",\"level_id\":\"L1\",\"top_level_id\":\"L2\",\"wall_type_id\":\"WT1\",\"start_mm\":[3000,0],\"end_mm\":[3000,4000]}"));
            });
            var dialogs = HostRun.Start("QUALEZA_OPEN", package);

            Assert.Contains("Đã cập nhật nha-mau.rvt", dialogs.Single().Text);
            Assert.Contains("Tường 5/5", dialogs[0].Text);
            var doc = HostRun.Open(Path.ChangeExtension(package, ".rvt"));
            var walls = HostRun.All<Wall>(doc);
            Assert.Equal(5, walls.Count);
            Assert.Single(HostRun.All<Level>(doc), l => l.Name == "Tầng mái");
            // The old level name must be gone, so the rename changed the existing level rather
            // than adding a new one beside it.
            Assert.DoesNotContain(HostRun.All<Level>(doc), l => l.Name == "Tầng 2");
            // The moved wall is found by its start point, 6000 mm converted to feet. Its end Y
            // should now be 5000 mm, compared to 6 decimals.
            var moved = walls.Select(w => ((LocationCurve)w.Location).Curve).Single(c => c.GetEndPoint(0).IsAlmostEqualTo(new XYZ(6000 / 304.8, 0, 0)));
            Assert.Equal(5000 / 304.8, moved.GetEndPoint(1).Y, 6);
            // RevitBuilder không xoá phần tử đã bỏ khỏi gói: cửa sổ vẫn còn, đúng một lần.
            Assert.Equal(2, HostRun.All<FamilyInstance>(doc).Count(f => f.Host is Wall));
        }
    }

    public class AutoRunTests
    {
        [Fact]
        public void UnattendedImportWritesModelLogAndViews()
        {
            var package = HostRun.Sample();
            var outDir = Path.Combine(Path.GetDirectoryName(package), "out");
            // Unlike QUALEZA_OPEN, all output is written to the folder named by QUALEZA_AUTO_OUT,
            // which is created under the test folder.
            HostRun.Start("QUALEZA_AUTO_IMPORT", package, "QUALEZA_AUTO_OUT", outDir);

            var log = File.ReadAllText(Path.Combine(outDir, "nhat-ky.txt"));
            // The run must leave xong.txt in the output folder, besides the log and the model.
            Assert.True(File.Exists(Path.Combine(outDir, "xong.txt")));
            Assert.Contains("== TEMPLATE CÓ SẴN ==", log);
            Assert.Contains("Tường 4/4 · Cửa 2/2 · Sàn 1/1 · Mái 1/1", log);
            Assert.Contains("trong tường", log);
            Assert.DoesNotContain("LỖI", log);
            var doc = HostRun.Open(Path.Combine(outDir, "mau-revit.rvt"));
            var views = HostRun.All<View3D>(doc);
            // Exactly four 3D views are expected. Two of them are picked by their name suffix to
            // check that they carry different display styles.
            Assert.Equal(4, views.Count);
            Assert.Equal(DisplayStyle.Realistic, views.Single(v => v.Name.EndsWith("Tây Nam")).DisplayStyle);
            Assert.Equal(DisplayStyle.ShadingWithEdges, views.Single(v => v.Name.EndsWith("Tây Bắc")).DisplayStyle);
        }
    }
}
