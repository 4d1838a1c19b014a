// Stand-in for the Revit API (RevitAPI.dll): transforms, curves, boxes and element locations. Real math.
namespace Autodesk.Revit.DB;

public partial class Transform
{
    public Transform(Transform source)
    {
        Origin = source.Origin;
        BasisX = source.BasisX;
        BasisY = source.BasisY;
        BasisZ = source.BasisZ;
    }

    private Transform() { }

    public static Transform Identity => new() { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

    public XYZ Origin { get; set; }
    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }

    public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

    public static Transform CreateTranslation(XYZ vector)
    {
        var t = Identity;
        t.Origin = vector;
        return t;
    }

    /// <summary>Rotation about an axis through the origin (right-hand rule).</summary>
    public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
    {
        var k = axis.Normalize();
        XYZ Rot(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        var t = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
        t.Origin = point - t.OfVector(point);
        return t;
    }

    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

    public Transform Multiply(Transform right) => new()
    {
        Origin = OfPoint(right.Origin),
        BasisX = OfVector(right.BasisX),
        BasisY = OfVector(right.BasisY),
        BasisZ = OfVector(right.BasisZ),
    };

    public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

    /// <summary>The inverse (the bases are taken as orthonormal, as for the rigid transforms of a model).</summary>
    public Transform Inverse
    {
        get
        {
            var t = new Transform
            {
                BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
            };
            t.Origin = -t.OfVector(Origin);
            return t;
        }
    }
}

public abstract partial class Curve
{
    public abstract XYZ GetEndPoint(int index);

    public abstract double Length { get; }

    /// <summary>The point at the parameter; normalized: 0 at the start, 1 at the end.</summary>
    public abstract XYZ Evaluate(double parameter, bool normalized);

    public abstract Curve CreateTransformed(Transform transform);

    public abstract Curve CreateReversed();

    public Curve Clone() => CreateTransformed(Transform.Identity);
}

public partial class Line : Curve
{
    private readonly XYZ _start;
    private readonly XYZ _end;

    private Line(XYZ start, XYZ end)
    {
        _start = start;
        _end = end;
    }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        // Only ends closer than 1e-6 are refused here. Revit refuses any curve shorter than the
        // application's short-curve tolerance, a far larger length.
        if (endpoint1.DistanceTo(endpoint2) < 1e-6) throw new Exceptions.ArgumentsInconsistentException("The curve is too short.");
        return new Line(endpoint1, endpoint2);
    }

    public XYZ Origin => _start;

    public XYZ Direction => (_end - _start).Normalize();

    public override double Length => _start.DistanceTo(_end);

    public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;

    public override XYZ Evaluate(double parameter, bool normalized) =>
        _start + (_end - _start) * (normalized ? parameter : parameter / Length);

    public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));

    public override Curve CreateReversed() => new Line(_end, _start);

    /// <summary>The point of the line nearest the given one (clamped to the ends).</summary>
    public XYZ Project(XYZ point)
    {
        var t = Math.Clamp((point - _start).DotProduct(Direction), 0, Length);
        return _start + Direction * t;
    }
}

public partial class Arc : Curve
{
    private readonly double _start;
    private readonly double _end;

    private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        Center = center;
        Radius = radius;
        _start = startAngle;
        _end = endAngle;
        XDirection = xAxis.Normalize();
        YDirection = yAxis.Normalize();
    }

    public XYZ Center { get; }

    public double Radius { get; }

    public XYZ XDirection { get; }

    public XYZ YDirection { get; }

    public XYZ Normal => XDirection.CrossProduct(YDirection);

    /// <summary>
    /// Both axes are only normalized here. Revit refuses axes that are not orthogonal, and an end
    /// angle that is not greater than the start angle.
    /// </summary>
    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
        new(center, radius, startAngle, endAngle, xAxis, yAxis);

    /// <summary>The arc through three points: from end0 to end1 through pointOnArc.</summary>
    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
    {
        var a = end0 - pointOnArc;
        var b = end1 - pointOnArc;
        var n = a.CrossProduct(b);
        if (n.IsZeroLength()) throw new Exceptions.ArgumentsInconsistentException("The points are on one line.");
        var center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(n) / (2 * n.DotProduct(n));
        // The arc runs counter-clockwise about its normal from end0 through pointOnArc to end1.
        var x = (end0 - center).Normalize();
        var y = n.Normalize().CrossProduct(x);
        var endAngle = Angle(end1 - center, x, y);
        if (Angle(pointOnArc - center, x, y) > endAngle) { y = -y; endAngle = Angle(end1 - center, x, y); }
        return new Arc(center, center.DistanceTo(end0), 0, endAngle, x, y);
    }

    private static double Angle(XYZ v, XYZ x, XYZ y)
    {
        var a = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
        return a < 0 ? a + 2 * Math.PI : a;
    }

    public override double Length => Radius * (_end - _start);

    private XYZ At(double angle) => Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));

    public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);

    public override XYZ Evaluate(double parameter, bool normalized) =>
        At(normalized ? _start + (_end - _start) * parameter : parameter);

    /// <summary>
    /// The radius is kept as is, so a scaling transform gives the wrong arc here. Revit scales the
    /// radius with the transform.
    /// </summary>
    public override Curve CreateTransformed(Transform transform) =>
        new Arc(transform.OfPoint(Center), Radius, _start, _end, transform.OfVector(XDirection), transform.OfVector(YDirection));

    public override Curve CreateReversed() => new Arc(Center, Radius, -_end, -_start, XDirection, -YDirection);
}

public partial class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;

    public XYZ Max { get; set; } = XYZ.Zero;

    public Transform Transform { get; set; } = Transform.Identity;

    public bool Enabled { get; set; } = true;
}

public partial class Outline
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint)
    {
        MinimumPoint = minimumPoint;
        MaximumPoint = maximumPoint;
    }

    public XYZ MinimumPoint { get; set; }

    public XYZ MaximumPoint { get; set; }

    public bool Contains(XYZ point, double tolerance) =>
        point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance &&
        point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance &&
        point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;
}

public abstract partial class Location
{
    internal Element Owner { get; set; }
}

public partial class LocationPoint : Location
{
    private XYZ _point;
    private double _rotation;

    public LocationPoint(XYZ point, double rotation = 0)
    {
        _point = point;
        _rotation = rotation;
    }

    public XYZ Point
    {
        get => _point;
        set { if (Owner != null) Owner.Change(_point, value, v => _point = v); else _point = value; }
    }

    public double Rotation
    {
        get => _rotation;
        internal set { if (Owner != null) Owner.Change(_rotation, value, v => _rotation = v); else _rotation = value; }
    }
}

public partial class LocationCurve : Location
{
    private Curve _curve;

    public LocationCurve(Curve curve) => _curve = curve;

    public Curve Curve
    {
        get => _curve;
        set { if (Owner != null) Owner.Change(_curve, value, v => _curve = v); else _curve = value; }
    }
}
