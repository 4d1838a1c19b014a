// Stand-in for the Revit API (RevitAPI.dll): a room's height, its boundary loops when given (outer loop,
// islands, arcs: loops of curves with the element that bounds each, as the host would compute them), the
// room at a point, and the test-model helper that places such a room.
namespace Autodesk.Revit.DB.Architecture;

public partial class Room
{
    private List<List<(Curve Curve, ElementId Element)>> _loops = new();

    /// <summary>Height of the room's volume above its base, feet.</summary>
    public double UnboundedHeight { get; set; }

    /// <summary>With loops given to the room: the outer loop's area less the inner ones'; else as bounded by walls.</summary>
    public new double Area
    {
        get
        {
            if (_loops.Count == 0) return base.Area;
            var areas = _loops.Select(l => Math.Abs(SignedArea(l))).ToList();
            return areas[0] - areas.Skip(1).Sum();
        }
    }

    /// <summary>The loops given to the room (outer first, then islands); else the loop of walls around it.</summary>
    public new IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
        _loops.Count == 0
            ? base.GetBoundarySegments(options)
            : _loops.Select(l => (IList<BoundarySegment>)l.Select(s => new BoundarySegment(s.Element, s.Curve)).ToList()).ToList();

    /// <summary>True when the point lies in the room's volume: inside the outer loop, outside the inner ones.</summary>
    internal bool Contains(XYZ point)
    {
        if (_loops.Count == 0 || Level == null) return false;
        var z = Level.Elevation + BaseOffset;
        if (point.Z < z - 1e-9 || point.Z > z + UnboundedHeight + 1e-9) return false;
        return Inside(_loops[0], point) && !_loops.Skip(1).Any(l => Inside(l, point));
    }

    /// <summary>Places a room for a test model with its boundary given: loops of curves in walk order, the
    /// outer loop first, each curve with the element that bounds it. No loops: an unplaced room.</summary>
    internal static Room Make(Document document, Level level, string number, string name, double height,
        IEnumerable<IEnumerable<(Curve Curve, ElementId Element)>> loops)
    {
        var given = loops.Select(l => l.ToList()).ToList();
        var pts = given.FirstOrDefault()?.Select(s => s.Curve.GetEndPoint(0)).ToList() ?? new List<XYZ>();
        var at = pts.Count > 0 ? new UV(pts.Average(p => p.X), pts.Average(p => p.Y)) : UV.Zero;
        var room = Place(document, new Room { UnboundedHeight = height, _loops = given }, level, at, BuiltInCategory.OST_Rooms);
        if (pts.Count == 0) room.Location = null;
        room.Number = number;
        room.Name = name;
        return room;
    }

    private static List<XYZ> Polygon(List<(Curve Curve, ElementId Element)> loop) =>
        loop.SelectMany(s => Enumerable.Range(0, 8).Select(i => s.Curve.Evaluate(i / 8.0, true))).ToList();

    private static double SignedArea(List<(Curve Curve, ElementId Element)> loop)
    {
        var p = Polygon(loop);
        double sum = 0;
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    private static bool Inside(List<(Curve Curve, ElementId Element)> loop, XYZ point)
    {
        var p = Polygon(loop);
        var inside = false;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
        {
            if ((p[i].Y > point.Y) != (p[j].Y > point.Y)
                && point.X < (p[j].X - p[i].X) * (point.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                inside = !inside;
        }
        return inside;
    }
}
