using System;
using System.Text.Json.Serialization;

namespace LorroFen.Core.AutoDimension
{
    /// <summary>Точка или вектор на плане (мм модели).</summary>
    public readonly struct Vec2
    {
        private const double Eps = 1e-9;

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
            return length < 1e-12 ? default : new Vec2(X / length, Y / length);
        }

        /// <summary>Rotated a quarter turn counter-clockwise: (−Y, X).</summary>
        public Vec2 Perp() => new(-Y, X);

        /// <summary>
        /// Unit direction with a fixed sign, so a direction and its opposite give the same result:
        /// X is positive, or X is zero and Y is positive.
        /// </summary>
        public Vec2 Canonical()
        {
            Vec2 u = Normalized();
            return u.X > Eps || (Math.Abs(u.X) <= Eps && u.Y > 0) ? u : -u;
        }

        public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;

        public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;

        public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;

        public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
        public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
        public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);

        public override string ToString() => $"({X:0.###}, {Y:0.###})";
    }
}
