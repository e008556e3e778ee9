/*
 * Imports a drawing package and checks the views, their annotation, the sheet and the title block
 * family built from it. Each test calls Run, which does a fresh import and returns the saved
 * document, the log text and the text of the single dialog HostRun.Start yields. The tests collect
 * the elements owned by each view or sheet and compare positions and sizes after converting
 * millimetres to feet with Mm.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace Qualeza.RevitAddin.Tests
{
    public class ViewTests
    {
        /// <summary>
        /// Feet per millimetre: multiply a package value by Mm to compare with internal lengths,
        /// and divide by Mm to get back to mm.
        /// </summary>
        private const double Mm = 1 / 304.8;

        private static (Document Doc, string Log, string Dialog) Run()
        {
            var package = HostRun.Sample("ban-ve.vnrevit");
            // Single requires the command to yield exactly one dialog, whose text carries the
            // per-group summary.
            var dialog = HostRun.Start("QUALEZA_OPEN", package).Single().Text;
            var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(package), "ban-ve-revit-nhat-ky.txt"));
            return (HostRun.Open(Path.ChangeExtension(package, ".rvt")), log, dialog);
        }

        [Fact]
        public void ViewsHoldTheirDrawingDimensionsAndNotes()
        {
            var (doc, log, dialog) = Run();
            Assert.Contains("View 3/3", dialog);
            Assert.DoesNotContain("LỖI", log);
            // ToDictionary keys the three imported views by uid and throws if two views share one.
            var views = HostRun.All<View>(doc).Where(v => HostRun.Uid(v) is "V1" or "V2" or "V3").ToDictionary(HostRun.Uid);
            Assert.IsType<ViewPlan>(views["V1"]);
            Assert.IsType<ViewSection>(views["V2"]);
            Assert.IsType<ViewDrafting>(views["V3"]);
            Assert.Equal(1200 * Mm, ((ViewPlan)views["V1"]).GetViewRange().GetOffset(PlanViewPlane.CutPlane), 6);

            // Every wall must have a distinct uid here, since a duplicate key makes ToDictionary
            // throw.
            var walls = HostRun.All<Wall>(doc).ToDictionary(HostRun.Uid);
            var grids = HostRun.All<Grid>(doc).ToDictionary(g => g.Name);
            foreach (var view in views.Values)
            {
                // ElementOwnerViewFilter keeps only view-specific elements owned by this view, so
                // annotation from the other views is excluded.
                var owned = new FilteredElementCollector(doc).WherePasses(new ElementOwnerViewFilter(view.Id)).ToList();
                Assert.Single(owned.OfType<DetailArc>());
                // Each filled region's type gives its foreground fill pattern; exactly one of them
                // must be a non-solid hatch.
                var hatch = owned.OfType<FilledRegion>().Select(r => (FilledRegionType)doc.GetElement(r.GetTypeId()))
                    .Select(t => ((FillPatternElement)doc.GetElement(t.ForegroundPatternId)).GetFillPattern()).Single(p => !p.IsSolidFill);
                Assert.Equal(3 * Mm, hatch.GetFillGrids().Single().Offset, 6);
                Assert.Contains(owned.OfType<FilledRegion>(), r => doc.GetElement(r.GetTypeId()).Name == "Solid Black"); // mũi tên
                var notes = owned.OfType<TextNote>().ToDictionary(n => n.Text);
                Assert.Equal((HorizontalTextAlignment.Left, VerticalTextAlignment.Top), (notes["Trên trái"].HorizontalAlignment, notes["Trên trái"].VerticalAlignment));
                Assert.Equal((HorizontalTextAlignment.Right, VerticalTextAlignment.Bottom), (notes["Dưới phải"].HorizontalAlignment, notes["Dưới phải"].VerticalAlignment));
                // Sorting by value puts the 5800 dimension first, which the reference checks below
                // rely on.
                var dims = owned.OfType<Dimension>().OrderBy(d => d.Value).ToList();
                Assert.Equal(new[] { 5800.0, 6000.0 }, dims.Select(d => Math.Round(d.Value.Value / Mm)));
                // Drafting views are checked for values only; the reference checks apply to the
                // plan and the section.
                if (view is ViewDrafting) continue;
                // The order of references matters: wall T4 first, then T2.
                Assert.Equal(new[] { walls["T4"].Id, walls["T2"].Id }, dims[0].References.Select(r => r.ElementId));
                Assert.Equal(new[] { grids["2"].Id, grids["1"].Id }, dims[1].References.Select(r => r.ElementId));
            }
            var door = HostRun.All<FamilyInstance>(doc).Single(f => HostRun.Uid(f) == "C1");
            var tag = HostRun.All<IndependentTag>(doc).Single();
            Assert.Equal((views["V1"].Id, door.Id, true), (tag.OwnerViewId, tag.TaggedLocalElementId, tag.HasLeader));
            Assert.Equal("Đ1", door.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
            // Mặt cắt nhìn theo +Y từ (-1000, 2000): chữ ở (1500, 3500) bản vẽ là x 500, cao 3500.
            var note = new FilteredElementCollector(doc).WherePasses(new ElementOwnerViewFilter(views["V2"].Id)).OfType<TextNote>().First();
            // Worked value: −1000 + 1500 gives model x 500, and y stays at 2000, the section's
            // plane.
            Assert.True(note.Coord.IsAlmostEqualTo(new XYZ(500 * Mm, 2000 * Mm, 3500 * Mm)));
        }

        [Fact]
        public void SheetHoldsItsTitleBlockAndViewports()
        {
            var (doc, log, dialog) = Run();
            Assert.Contains("Sheet 1/1", dialog);
            Assert.DoesNotContain("LỖI", log);
            var sheet = HostRun.All<ViewSheet>(doc).Single(s => s.SheetNumber == "KT-01");
            // The only family instance owned by the sheet is taken as its title block.
            var block = new FilteredElementCollector(doc).WherePasses(new ElementOwnerViewFilter(sheet.Id)).OfType<FamilyInstance>().Single();
            Assert.Equal("QZ khung A3", block.Symbol.FamilyName);
            // The sheet outline must be 420 mm wide, the long side of an A3 sheet.
            Assert.Equal(420 * Mm, sheet.Outline.Max.U - sheet.Outline.Min.U, 6);

            var ports = HostRun.All<Viewport>(doc).Where(p => p.SheetId == sheet.Id).ToDictionary(p => HostRun.Uid(doc.GetElement(p.ViewId)));
            // Viewport box centres are in feet on the sheet, so the mm positions are scaled by Mm.
            Assert.True(ports["V1"].GetBoxCenter().IsAlmostEqualTo(new XYZ(110 * Mm, 160 * Mm, 0)));
            Assert.True(ports["V2"].GetBoxCenter().IsAlmostEqualTo(new XYZ(300 * Mm, 160 * Mm, 0)));
            var plan = (View)doc.GetElement(ports["V1"].ViewId);
            Assert.True(plan.CropBoxActive);
            Assert.Equal(9000 * Mm, plan.CropBox.Max.X - plan.CropBox.Min.X, 6); // 90 mm ở 1:100

            // The generated title block family is opened from the temp folder to check its own
            // text notes.
            var family = HostRun.Open(Path.Combine(Path.GetTempPath(), "qualeza-families", "QZ khung A3.rfa"));
            var notes = HostRun.All<TextNote>(family).ToDictionary(n => n.Text);
            Assert.Equal((HorizontalTextAlignment.Left, VerticalTextAlignment.Top), (notes["QUALEZA"].HorizontalAlignment, notes["QUALEZA"].VerticalAlignment));
            Assert.Equal((HorizontalTextAlignment.Right, VerticalTextAlignment.Bottom), (notes["KT-01"].HorizontalAlignment, notes["KT-01"].VerticalAlignment));
        }
    }
}
