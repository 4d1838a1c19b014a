// Stand-in for the Revit API (RevitAPI.dll): a room's number, level, heights and boundary loops, and the
// test-model helper that places one. The boundary is kept as given (loops of curves with the element
// that bounds each), as the host would compute it from the walls.
namespace Autodesk.Revit.DB.Architecture;

public partial class Room
{
    private List<List<(Curve Curve, ElementId Element)>> _loops = new();

    public string Number { get; set; } = string.Empty;

    public Level Level => Document?.GetElement(LevelId) as Level;

    public double BaseOffset { get; set; }

    public double UnboundedHeight { get; set; }

    /// <summary>Plan area of the outer loop less the inner ones; 0 for a room without a boundary.</summary>
    public double Area
    {
        get
        {
            if (_loops.Count == 0) return 0;
            var areas = _loops.Select(l => Math.Abs(SignedArea(l))).ToList();
            return areas[0] - areas.Skip(1).Sum();
        }
    }

    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
        _loops.Select(l => (IList<BoundarySegment>)l.Select(s => new BoundarySegment(s.Curve, s.Element)).ToList()).ToList();

    /// <summary>True when the plan point lies inside the outer loop and outside the inner ones.</summary>
    internal bool Contains(XYZ point)
    {
        if (_loops.Count == 0 || Level == null) return false;
        var z = Level.Elevation + BaseOffset;
        if (point.Z < z - 1e-9 || point.Z > z + UnboundedHeight + 1e-9) return false;
        return Inside(_loops[0], point) && !_loops.Skip(1).Any(l => Inside(l, point));
    }

    /// <summary>Places a room for a test model: loops of curves in walk order, the outer loop first.</summary>
    internal static Room Make(Document document, Level level, string number, string name, double height,
        IEnumerable<IEnumerable<(Curve Curve, ElementId Element)>> loops)
    {
        var room = new Room { Number = number, UnboundedHeight = height, LevelId = level.Id };
        room._loops = loops.Select(l => l.ToList()).ToList();
        // A room without a boundary is not placed: it has no location.
        var pts = room._loops.FirstOrDefault()?.Select(s => s.Curve.GetEndPoint(0)).ToList() ?? new List<XYZ>();
        if (pts.Count > 0) room.Location = new LocationPoint(new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), level.Elevation));
        document.AddElement(room, BuiltInCategory.OST_Rooms);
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
