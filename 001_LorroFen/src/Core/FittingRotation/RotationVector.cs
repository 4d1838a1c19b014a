/*
 * Immutable 3D vector of doubles used for fitting connector positions and directions and for
 * rotation axes. It provides component-wise sum and difference, negation, a dot product and exact
 * value equality, and its hash follows that same equality.
 */
using System;

namespace LorroFen.Core.FittingRotation
{
    /// <summary>
    /// Простая POD-структура 3D-вектора для элемента фитинга и оси ротации.
    /// </summary>
    public readonly struct RotationVector : IEquatable<RotationVector>
    {
        public RotationVector(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        /// <summary>
        /// This is the squared length, so no square root is taken; for example, (3, 4, 0) gives 25,
        /// not 5.
        /// </summary>
        public double LengthSquared => (X * X) + (Y * Y) + (Z * Z);

        public static RotationVector operator +(RotationVector a, RotationVector b)
        {
            return new RotationVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static RotationVector operator -(RotationVector a, RotationVector b)
        {
            return new RotationVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static RotationVector operator -(RotationVector v)
        {
            return new RotationVector(-v.X, -v.Y, -v.Z);
        }

        public static bool operator ==(RotationVector a, RotationVector b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(RotationVector a, RotationVector b)
        {
            return !a.Equals(b);
        }

        public double Dot(RotationVector other)
        {
            return (X * other.X) + (Y * other.Y) + (Z * other.Z);
        }

        public bool Equals(RotationVector other)
        {
            // Components are compared exactly, with no tolerance, so two vectors built by
            // different arithmetic that differ only in the last bit are not equal.
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is RotationVector other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash uses the same three components that Equals compares, so equal vectors
            // always share a hash.
            return (X, Y, Z).GetHashCode();
        }

        public override string ToString()
        {
            // Shows up to four decimals with trailing zeros dropped, using the current culture;
            // for example, (1.5, 0, 2.123456) prints as (1.5, 0, 2.1235).
            return $"({X:0.####}, {Y:0.####}, {Z:0.####})";
        }
    }
}
