namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>
    /// Секущий бокс одной развертки в плане и в локальных осях вида:
    /// X вдоль грани (RightDir), Y вверх, Z по направлению взгляда (ViewDir); футы.
    /// </summary>
    public sealed class SectionBoxSpec
    {
        /// <summary>Начало локальных осей в плане.</summary>
        public Vec2 Origin { get; set; }
        public Vec2 RightDir { get; set; }
        public Vec2 ViewDir { get; set; }
        public int FaceNumber { get; set; }
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
        public double MinZ { get; set; }
        public double MaxZ { get; set; }
    }
}
