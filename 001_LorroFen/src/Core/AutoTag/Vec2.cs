/*
 * Immutable 2D point or vector on the sheet in paper millimetres, with length, normalizing,
 * rotation, dot and cross products, distance and arithmetic operators.
 */
using System;
using System.Text.Json.Serialization;

namespace LorroFen.Core.AutoTag
{
    /// <summary>Точка или вектор на листе (мм бумаги).</summary>
    public readonly struct Vec2
    {
        public double X { get; }
        public double Y { get; }

        [JsonConstructor]
        public Vec2(double x, double y)
        {
            X = x;
            Y = y;
        }

        [JsonIgnore]
        public double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>A zero vector stays zero.</summary>
        public Vec2 Normalized()
        {
            double length = Length;
            // Lengths under 1e-12 count as zero and give (0, 0), so dividing by a near-zero length
            // cannot produce huge or NaN components.
            return length < 1e-12 ? default : new Vec2(X / length, Y / length);
        }

        /// <summary>Rotated a quarter turn counter-clockwise: (−Y, X).</summary>
        public Vec2 Perp() => new(-Y, X);

        /// <summary>
        /// Counter-clockwise rotation by the standard matrix: (1, 0) rotated by π/2 gives about (0,
        /// 1).
        /// </summary>
        public Vec2 Rotate(double radians)
        {
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            return new Vec2(X * cos - Y * sin, X * sin + Y * cos);
        }

        /// <summary>
        /// Unit vector at the given angle, measured counter-clockwise from the X axis.
        /// </summary>
        public static Vec2 FromAngle(double radians) => new(Math.Cos(radians), Math.Sin(radians));

        public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;

        /// <summary>Positive when b lies counter-clockwise of a.</summary>
        public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;

        /// <summary>
        /// Euclidean distance, for example 5 from (0, 0) to (3, 4).
        /// </summary>
        public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;

        public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
        public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
        public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);

        public override string ToString() => $"({X:0.###}, {Y:0.###})";
    }
}
