using System;

namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>Вектор или точка в плане, футы (X вправо, Y вверх).</summary>
    public readonly struct Vec2 : IEquatable<Vec2>
    {
        public Vec2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        /// <summary>
        /// The squared form skips the square root, so tolerance checks compare it against squared
        /// limits such as 1e-12.
        /// </summary>
        public double LengthSquared => X * X + Y * Y;

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);

        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);

        public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);

        /// <summary>Единичный вектор; нулевой вектор остается нулевым (вызывающие проверяют LengthSquared).</summary>
        public Vec2 Normalized()
        {
            var length = Math.Sqrt(LengthSquared);
            // The zero check avoids 0/0, which would give NaN coordinates that then fail every
            // comparison.
            return length > 0 ? new Vec2(X / length, Y / length) : new Vec2(0, 0);
        }

        public double Dot(Vec2 other) => X * other.X + Y * other.Y;

        /// <summary>Z-компонента векторного произведения: положительна, если other левее this.</summary>
        public double Cross(Vec2 other) => X * other.Y - Y * other.X;

        public double DistanceTo(Vec2 other) => Math.Sqrt((other - this).LengthSquared);

        /// <summary>Точное сравнение координат.</summary>
        public bool Equals(Vec2 other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object obj) => obj is Vec2 other && Equals(other);

        /// <summary>
        /// The hash uses the same two doubles as Equals, so exactly equal points always hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(X, Y);

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the UI culture is.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
    }
}
