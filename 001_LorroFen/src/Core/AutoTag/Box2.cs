/*
 * Axis-aligned rectangle in paper millimetres whose edges count as inside. FromPoints builds the
 * smallest box around a set of points, Intersects and Contains compare two boxes, Inflate grows
 * every side and Union covers both boxes.
 */
using System;
using System.Text.Json.Serialization;

namespace LorroFen.Core.AutoTag
{
    /// <summary>Прямоугольник по осям листа (мм бумаги). Границы входят в него.</summary>
    public readonly struct Box2
    {
        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        [JsonConstructor]
        public Box2(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        [JsonIgnore]
        public double Width => MaxX - MinX;

        [JsonIgnore]
        public double Height => MaxY - MinY;

        [JsonIgnore]
        public Vec2 Center => new((MinX + MaxX) / 2.0, (MinY + MaxY) / 2.0);

        public static Box2 FromPoints(params Vec2[] points)
        {
            // No points gives the default box with all four bounds at zero, a point at the origin
            // rather than an empty box.
            if (points.Length == 0) return default;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (Vec2 p in points)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
            return new Box2(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Edges count as overlap: (0,0,1,1) and (1,0,2,1) share x = 1 and intersect.
        /// </summary>
        public bool Intersects(Box2 other)
            => MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;

        public bool Contains(Box2 other)
            => other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;

        /// <summary>
        /// A negative d shrinks the box; shrinking by more than half the width makes MinX exceed
        /// MaxX and Width negative.
        /// </summary>
        public Box2 Inflate(double d) => new(MinX - d, MinY - d, MaxX + d, MaxY + d);

        public Box2 Union(Box2 other)
            => new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
                   Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
    }
}
