namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>Прямоугольник по осям (на листе или в плане), футы.</summary>
    public readonly struct Rect2
    {
        public Rect2(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        public double CenterX => (MinX + MaxX) / 2;
        public double CenterY => (MinY + MaxY) / 2;

        /// <summary>
        /// Пересечение с учетом зазора: прямоугольники ближе gap друг к другу тоже пересекаются.
        /// Касание ровно на зазоре пересечением не считается.
        /// </summary>
        public bool IntersectsWith(Rect2 other, double gap)
        {
            return MinX < other.MaxX + gap && other.MinX < MaxX + gap
                && MinY < other.MaxY + gap && other.MinY < MaxY + gap;
        }
    }
}
