/*
 * Runs the open-with import once on a package holding two of each model group, then reads back the
 * import log and the saved .rvt to check the built model. A single FullHouse instance does the run
 * and is shared by every test in ModelTests, so the tests only read the document and never change
 * it. The tests look elements up by the package uid through ByUid. They turn Revit's internal feet
 * into millimetres with Ft before comparing with the package values.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;

namespace Qualeza.RevitAddin.Tests
{
    /// <summary>The open-with import of a package holding two of each model group, run once; the saved .rvt read back.</summary>
    public sealed class FullHouse
    {
        internal readonly Document Doc;
        internal readonly string Log;

        /// <summary>
        /// The order matters: the log file and the .rvt are only read after HostRun.Start has
        /// finished the import that writes them next to the package.
        /// </summary>
        public FullHouse()
        {
            var package = HostRun.Sample("nha-day-du.vnrevit");
            HostRun.Start("QUALEZA_OPEN", package);
            Log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(package), "nha-day-du-revit-nhat-ky.txt"));
            Doc = HostRun.Open(Path.ChangeExtension(package, ".rvt"));
        }

        /// <summary>
        /// Single throws if no element, or more than one element, of type T carries the uid, so a
        /// missing or duplicated import fails the test that asks for it.
        /// </summary>
        internal T ByUid<T>(string uid) where T : Element => HostRun.All<T>(Doc).Single(e => HostRun.Uid(e) == uid);
    }

    /// <summary>
    /// xUnit builds FullHouse once for the class and passes the same instance to each test, so the
    /// slow import is not repeated per test.
    /// </summary>
    public class ModelTests : IClassFixture<FullHouse>
    {
        /// <summary>
        /// Millimetres per foot: multiplying an internal length by Ft gives mm, and an area by Ft *
        /// Ft / 1e6 gives square metres.
        /// </summary>
        private const double Ft = 304.8;
        private readonly FullHouse _h;
        public ModelTests(FullHouse house) { _h = house; }

        [Fact]
        public void BuildsEveryGroupAndSkipsTheOpeningWithoutItsWall()
        {
            // Each group reports a count pair; doors are one short, which matches the single
            // skipped opening checked below.
            Assert.Contains("Tường 6/6 · Cửa 4/5 · Sàn 2/2 · Mái 2/2", _h.Log);
            // Tầng không có trong gói: tường về tầng đầu tiên, như ResolveLevelId nói.
            Assert.Equal(_h.ByUid<Level>("L1").Id, _h.ByUid<Wall>("T9").LevelId);
            Assert.Contains("Cầu thang 2/2 · Phòng 2/2", _h.Log);
            Assert.Contains("bỏ qua cửa C9", _h.Log);
            // No error marker may appear anywhere in the log, even though one opening was dropped.
            Assert.DoesNotContain("LỖI", _h.Log);
        }

        [Fact]
        public void ProjectLevelsGridsAndMaterialsTakeThePackageValues()
        {
            Assert.Equal("Hà Nội", _h.Doc.ProjectInformation.Address);
            Assert.Equal(3300, _h.ByUid<Level>("L2").Elevation * Ft, 6);
            Assert.Equal("Tầng 2", _h.ByUid<Level>("L2").Name);
            Assert.Equal(new[] { "A", "B" }, HostRun.All<Grid>(_h.Doc).Select(g => g.Name).OrderBy(n => n));
            var glass = _h.ByUid<Material>("M2");
            // Comparing one tuple checks all three colour channels and the transparency in a
            // single assertion.
            Assert.Equal((200, 230, 255, 60), (glass.Color.Red, glass.Color.Green, glass.Color.Blue, glass.Transparency));
            var brick = _h.ByUid<Material>("M1");
            // The texture is reached through the material's appearance asset, then the bitmap
            // asset connected to its generic_diffuse property.
            var asset = ((AppearanceAssetElement)_h.Doc.GetElement(brick.AppearanceAssetId)).GetRenderingAsset();
            var bitmap = ((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)asset.FindByName("generic_diffuse")).GetSingleConnectedAsset();
            Assert.EndsWith("gach.png", ((Autodesk.Revit.DB.Visual.AssetPropertyString)bitmap.FindByName(Autodesk.Revit.DB.Visual.UnifiedBitmap.UnifiedbitmapBitmap)).Value);
            var scale = (Autodesk.Revit.DB.Visual.AssetPropertyDistance)bitmap.FindByName(Autodesk.Revit.DB.Visual.UnifiedBitmap.TextureRealWorldScaleY);
            // The distance asset carries its own unit, so it is converted explicitly to
            // millimetres rather than scaled by Ft.
            Assert.Equal(250, UnitUtils.Convert(scale.Value, scale.GetUnitTypeId(), UnitTypeId.Millimeters), 6);
        }

        [Fact]
        public void WallsAndTheirTypesHaveTheGivenLayersLengthAndHeight()
        {
            var wall = _h.ByUid<Wall>("T1");
            Assert.Equal(8000, ((LocationCurve)wall.Location).Curve.Length * Ft, 6);
            // WALL_HEIGHT_TYPE holds the top constraint level, so the wall must end at L2 rather
            // than at an unconnected height.
            Assert.Equal(_h.ByUid<Level>("L2").Id, wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
            var layers = wall.WallType.GetCompoundStructure().GetLayers();
            // Widths are rounded before the exact array comparison, because converted doubles
            // seldom match exactly.
            Assert.Equal(new[] { 20.0, 200.0 }, layers.Select(l => Math.Round(l.Width * Ft, 6)));
            // The material check is on the second layer, the 200 mm one.
            Assert.Equal(_h.ByUid<Material>("M1").Id, layers[1].MaterialId);
            Assert.Equal(110, _h.ByUid<Wall>("T5").Width * Ft, 6);
            Assert.Equal(new[] { 100.0, 20.0 }, _h.ByUid<FloorType>("FT2").GetCompoundStructure().GetLayers().Select(l => Math.Round(l.Width * Ft, 6)));
        }

        [Fact]
        public void DoorsAndWindowsSitInTheirWallAtTheirSillAndCutIt()
        {
            var window = _h.ByUid<FamilyInstance>("S2");
            Assert.Equal(_h.ByUid<Wall>("T2").Id, window.Host.Id);
            Assert.Equal(1000, window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).AsDouble() * Ft, 6);
            Assert.Equal(1200, window.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM).AsDouble() * Ft, 6);
            // FindInserts with every flag true lists openings, shadows and embedded elements, so
            // the door is found however it is hosted.
            Assert.Contains(_h.ByUid<FamilyInstance>("C2").Id, _h.ByUid<Wall>("T5").FindInserts(true, true, true, true));
        }

        [Fact]
        public void FloorsRoofsAndCeilingsFollowOutlineSlopeAndHeight()
        {
            // Square feet times Ft * Ft gives square millimetres, and dividing by 1e6 gives 28 m².
            Assert.Equal(28.0, _h.ByUid<Floor>("F2").get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble() * Ft * Ft / 1e6, 6);
            var roof = _h.ByUid<FootPrintRoof>("R1");
            // ROOF_SLOPE is stored as rise over run, so a 30° pitch reads as tan(π/6) ≈ 0.577.
            Assert.Equal(Math.Tan(Math.PI / 6), roof.get_Parameter(BuiltInParameter.ROOF_SLOPE).AsDouble(), 6);
            // Worked value: 3000 − 500 × 0.57735 ≈ 2711.325 mm expected as the roof's level
            // offset.
            Assert.Equal(3000 - 500 * Math.Tan(Math.PI / 6), roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).AsDouble() * Ft, 6);
            Assert.Equal(0, _h.ByUid<FootPrintRoof>("R2").get_Parameter(BuiltInParameter.ROOF_SLOPE).AsDouble(), 6);
            var ceiling = _h.ByUid<Ceiling>("CL2");
            Assert.Equal(2700, ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble() * Ft, 6);
            Assert.Equal("QUALEZA Trần 20mm", _h.Doc.GetElement(ceiling.GetTypeId()).Name);
        }

        [Fact]
        public void StairsRailingsRoomsAndShapesAreBuiltFromThePackage()
        {
            var stairs = _h.ByUid<Stairs>("ST2");
            // Two runs and 18 risers over 3300 mm give a riser of about 183.3 mm.
            Assert.Equal((2, 18, 3300.0), (stairs.GetStairsRuns().Count, stairs.ActualRisersNumber, Math.Round(stairs.Height * Ft, 6)));
            var railing = _h.ByUid<Railing>("RL2");
            Assert.Equal(100, railing.LookupParameter("Base Offset").AsDouble() * Ft, 6);
            Assert.Equal(3000, railing.GetPath().GetExactLength() * Ft, 6);
            var room = _h.ByUid<Room>("P2");
            Assert.Equal(("Phòng ngủ", "102", 16.0), (room.Name, room.Number, Math.Round(room.Area * Ft * Ft / 1e6, 6)));
            // Assert.Single requires exactly one room tag pointing at this room, so a duplicate
            // tag also fails.
            Assert.Single(HostRun.All<RoomTag>(_h.Doc), t => t.Room.Id == room.Id);
            // A null view gives the model-space bounding box, whose extents are compared in mm
            // along X, Y and Z.
            var box = _h.ByUid<DirectShape>("K1").get_BoundingBox(null);
            Assert.Equal((1000.0, 500.0, 400.0), (Math.Round((box.Max.X - box.Min.X) * Ft, 6), Math.Round((box.Max.Y - box.Min.Y) * Ft, 6), Math.Round((box.Max.Z - box.Min.Z) * Ft, 6)));
        }
    }
}
