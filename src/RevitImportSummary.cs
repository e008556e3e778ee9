/*
 * Holds how many elements of each kind one import built. RevitBuilder.BuildOrUpdate returns it,
 * and OpenRun's dialog shows ten of these counts against the package's list sizes.
 */
namespace Qualeza.RevitAddin
{
    /// <summary>Số phần tử đã dựng được theo từng loại sau một lần nhập.</summary>
    public sealed class RevitImportSummary
    {
        public int Levels { get; set; }
        public int Grids { get; set; }
        public int Materials { get; set; }
        public int Walls { get; set; }
        public int Openings { get; set; }
        public int Floors { get; set; }
        public int Roofs { get; set; }
        public int Columns { get; set; }
        public int Beams { get; set; }
        public int Rooms { get; set; }
        public int Stairs { get; set; }
        public int Railings { get; set; }
        public int Fixtures { get; set; }
        public int Ceilings { get; set; }
        public int Shapes { get; set; }
        public int Views { get; set; }
        public int Sheets { get; set; }
    }
}
