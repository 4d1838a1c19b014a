// Stand-in for the Revit API (RevitAPI.dll): a point or vector in model space (feet).
namespace Autodesk.Revit.DB;

public class XYZ
{
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public XYZ() : this(0, 0, 0) { }

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public XYZ Add(XYZ o) => new(X + o.X, Y + o.Y, Z + o.Z);
    public XYZ Subtract(XYZ o) => new(X - o.X, Y - o.Y, Z - o.Z);
    public XYZ Multiply(double k) => new(X * k, Y * k, Z * k);
    public XYZ Divide(double k) => new(X / k, Y / k, Z / k);
    public XYZ Negate() => new(-X, -Y, -Z);

    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public double DistanceTo(XYZ o) => Subtract(o).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;
    public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;

    public XYZ Normalize()
    {
        var l = GetLength();
        return l < 1e-12 ? Zero : Divide(l);
    }

    /// <summary>Angle between the two vectors, 0..π.</summary>
    public double AngleTo(XYZ o)
    {
        var l = GetLength() * o.GetLength();
        if (l < 1e-12) return 0;
        return Math.Acos(Math.Clamp(DotProduct(o) / l, -1, 1));
    }

    public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
    public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;

    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
    public static XYZ operator *(double k, XYZ a) => a.Multiply(k);
    public static XYZ operator /(XYZ a, double k) => a.Divide(k);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}
