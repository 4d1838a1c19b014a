// Stand-in for the Revit API (RevitAPI.dll): a point or vector in model space (feet).
namespace Autodesk.Revit.DB;

public class XYZ
{
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}
