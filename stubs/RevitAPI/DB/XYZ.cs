// Stand-in for the Revit API (RevitAPI.dll): a point or vector in model space (feet), and a point on
// a surface (UV). Real vector math.
namespace Autodesk.Revit.DB;

public partial class XYZ
{
    /// <summary>
    /// Points and vectors are immutable and use plain double arithmetic; a length below 1e-9 counts
    /// as zero, so Normalize gives Zero and AngleTo gives 0 for such vectors.
    /// </summary>
    private const double Tolerance = 1e-9;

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

    public XYZ Add(XYZ source) => this + source;
    public XYZ Multiply(double value) => this * value;
    public XYZ Divide(double value) => new(X / value, Y / value, Z / value);
    public XYZ Negate() => -this;

    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;

    public XYZ CrossProduct(XYZ source) =>
        new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);

    public double GetLength() => Math.Sqrt(DotProduct(this));

    public XYZ Normalize()
    {
        var l = GetLength();
        return l < Tolerance ? Zero : Divide(l);
    }

    public bool IsZeroLength() => GetLength() < Tolerance;

    public double DistanceTo(XYZ source) => (this - source).GetLength();

    public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);

    public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

    /// <summary>The angle to the vector, 0 to π.</summary>
    public double AngleTo(XYZ source)
    {
        var d = GetLength() * source.GetLength();
        return d < Tolerance ? 0 : Math.Acos(Math.Clamp(DotProduct(source) / d, -1, 1));
    }

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static XYZ operator *(double k, XYZ a) => a * k;
    public static XYZ operator /(XYZ a, double k) => a.Divide(k);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}

public partial class UV
{
    public static UV Zero { get; } = new(0, 0);

    public UV() : this(0, 0) { }

    public UV(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }
    public double V { get; }

    public static UV operator +(UV a, UV b) => new(a.U + b.U, a.V + b.V);
    public static UV operator -(UV a, UV b) => new(a.U - b.U, a.V - b.V);

    public override string ToString() => FormattableString.Invariant($"({U}, {V})");
}
