/*
 * Imports the structural sample package through the host with QUALEZA_OPEN and checks the log
 * written beside it. It then opens the saved .rvt and measures the placed columns, beams and
 * plumbing fixtures in millimetres, from their locations and bounding boxes. A second import of
 * the same package is checked against the first by element id.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace Qualeza.RevitAddin.Tests
{
    public class FamilyTests
    {
        /// <summary>
        /// Millimetres per foot. Locations and bounding boxes come back in feet, so multiplying by
        /// this gives millimetres.
        /// </summary>
        private const double Ft = 304.8;

        private static (double, double, double) Size(Element e)
        {
            // The extents are read along the box's X, Y and Z, so a column turned a quarter turn
            // is expected with width and depth swapped: 300×400 becomes (400, 300, 3300). Rounding
            // to 3 decimals lets the tuples be compared with exact equality.
            var b = e.get_BoundingBox(null);
            return (Math.Round((b.Max.X - b.Min.X) * Ft, 3), Math.Round((b.Max.Y - b.Min.Y) * Ft, 3), Math.Round((b.Max.Z - b.Min.Z) * Ft, 3));
        }

        [Fact]
        public void ColumnsBeamsAndFixturesAreMadeFromTemplatesAtTheirSizes()
        {
            var package = HostRun.Sample("ket-cau.vnrevit");
            HostRun.Start("QUALEZA_OPEN", package);
            var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(package), "ket-cau-revit-nhat-ky.txt"));
            Assert.Contains("dầm: family tham số b, h co giãn đúng", log);
            Assert.DoesNotContain("LỖI", log);
            var doc = HostRun.Open(Path.ChangeExtension(package, ".rvt"));
            var placed = HostRun.All<FamilyInstance>(doc);

            // Sorting by X makes columns[1] the one at 6000 mm. That is the column expected with
            // its X and Y extents swapped.
            var columns = placed.Where(f => f.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Column).OrderBy(f => ((LocationPoint)f.Location).Point.X).ToList();
            Assert.Equal(6000, ((LocationPoint)columns[1].Location).Point.X * Ft, 6);
            Assert.Equal((300.0, 400.0, 3300.0), Size(columns[0]));
            Assert.Equal((400.0, 300.0, 3300.0), Size(columns[1]));

            var beams = placed.Where(f => f.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Beam).ToList();
            Assert.Equal(2, beams.Count);
            // Both beams must come from one family, and the document may hold only one structural
            // framing family, so the two beams do not each bring a family of their own.
            Assert.Single(beams.Select(b => b.Symbol.Family.Id).Distinct());
            Assert.Single(HostRun.All<Family>(doc), f => f.FamilyCategory.BuiltInCategory == BuiltInCategory.OST_StructuralFraming);
            // The beam starting above Y = 0 is measured by the length of its location curve, 4500
            // mm. The beam on Y = 0 is measured by its box, 6000 × 220 × 400.
            Assert.Equal(4500, ((LocationCurve)beams.Single(b => ((LocationCurve)b.Location).Curve.GetEndPoint(0).Y > 0).Location).Curve.Length * Ft, 6);
            Assert.Equal((6000.0, 220.0, 400.0), Size(beams.Single(b => ((LocationCurve)b.Location).Curve.GetEndPoint(0).Y == 0)));

            var fixtures = placed.Where(f => f.Category.BuiltInCategory == BuiltInCategory.OST_PlumbingFixtures).ToList();
            // The family names carry the fixture dimensions. Ordering them by name makes the
            // expected array order fixed.
            Assert.Equal(new[] { "QUALEZA KitchenSink 800x500x200", "QUALEZA Lavabo 500x400x850", "QUALEZA Toilet 400x650x780" }, fixtures.Select(f => f.Symbol.FamilyName).OrderBy(n => n));
            var lavabo = fixtures.Single(f => f.Symbol.FamilyName.Contains("Lavabo"));
            Assert.Equal(1000, ((LocationPoint)lavabo.Location).Point.X * Ft, 6);
            Assert.Equal((500.0, 400.0, 850.0), Size(lavabo));

            // Nhập lại: cột đã xoay giữ nguyên góc của gói, không xoay thêm.
            HostRun.Start("QUALEZA_OPEN", package);
            // The .rvt is reopened from disk after the second import. Reusing columns[1].Id to
            // find the column holds only if the reimport keeps the same element.
            var again = HostRun.Open(Path.ChangeExtension(package, ".rvt"));
            var turned = HostRun.All<FamilyInstance>(again).Single(f => f.Id == columns[1].Id);
            Assert.Equal((400.0, 300.0, 3300.0), Size(turned));
        }
    }
}
