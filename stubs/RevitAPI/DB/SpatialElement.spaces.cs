// Stand-in for the Revit API (RevitAPI.dll): rooms and spaces (SpatialElement). The host works out a
// room's boundary from the room-bounding walls around its point; this stand-in does the same: the
// smallest closed loop of wall centre lines on the element's level (walls of links included, placed
// by the link's transform) that holds the point. A point that no loop holds leaves the element
// unbounded (area 0). A room or space deleted from its level stays unplaced (no location, area 0).
namespace Autodesk.Revit.DB
{

public partial class SpatialElement
{
    private Parameter _number;
    private Parameter _name;

    /// <summary>Adds the element with the parameters rooms and spaces carry, placed at the point.</summary>
    internal static T Place<T>(Document document, T element, Level level, UV point, BuiltInCategory category) where T : SpatialElement
    {
        element.LevelId = level.Id;
        element.Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation));
        document.AddElement(element, category);
        element._number = element.AddParameter("Номер", StorageType.String, document.UniqueNumber(category), builtIn: BuiltInParameter.ROOM_NUMBER);
        element._name = element.AddParameter("Имя", StorageType.String, category == BuiltInCategory.OST_Rooms ? "Помещение" : "Пространство", builtIn: BuiltInParameter.ROOM_NAME);
        element.AddParameter("Смещение снизу", StorageType.Double, 0.0, builtIn: BuiltInParameter.ROOM_HEIGHT_OFFSET_FROM_LEVEL);
        element.AddParameter("Верхний предел", StorageType.ElementId, level.Id, builtIn: BuiltInParameter.ROOM_UPPER_LEVEL);
        element.AddParameter("Смещение предела", StorageType.Double, 10.0, builtIn: BuiltInParameter.ROOM_UPPER_OFFSET);
        return element;
    }

    public string Number
    {
        get => _number?.AsString() ?? string.Empty;
        set => _number.Set(value);
    }

    public override string Name
    {
        get => _name?.AsString() ?? string.Empty;
        set { if (_name == null) base.Name = value; else _name.Set(value); }
    }

    public Level Level => Document?.GetElement(LevelId) as Level;

    public double BaseOffset => get_Parameter(BuiltInParameter.ROOM_HEIGHT_OFFSET_FROM_LEVEL)?.AsDouble() ?? 0;

    public double LimitOffset => get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble() ?? 0;

    public Level UpperLimit => Document?.GetElement(get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)?.AsElementId()) as Level;

    /// <summary>Square feet of the boundary loop; 0 when unplaced or not enclosed.</summary>
    public double Area => Math.Abs(SignedArea(Loop()));

    /// <summary>The boundary, one loop of wall segments; empty when the element is not enclosed.</summary>
    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
    {
        var loop = Loop();
        return loop.Count == 0 ? new List<IList<BoundarySegment>>() : new List<IList<BoundarySegment>> { loop };
    }

    private List<BoundarySegment> Loop()
    {
        if (Location is not LocationPoint lp || Level == null) return new();
        var walls = new List<(XYZ A, XYZ B, ElementId Id)>();
        void Take(Document doc, Transform t, double elevation)
        {
            foreach (var w in doc.Elements.OfType<Wall>())
            {
                if (w.Location is not LocationCurve lc || doc.GetElement(w.LevelId) is not Level wl) continue;
                if (Math.Abs(t.OfPoint(new XYZ(0, 0, wl.Elevation)).Z - elevation) > 1e-6) continue;
                walls.Add((t.OfPoint(lc.Curve.GetEndPoint(0)), t.OfPoint(lc.Curve.GetEndPoint(1)), w.Id));
            }
        }
        Take(Document, Transform.Identity, Level.Elevation);
        foreach (var link in Document.Elements.OfType<RevitLinkInstance>())
            if (link.GetLinkDocument() is { } linked) Take(linked, link.GetTransform(), Level.Elevation);
        return SmallestLoopAround(walls, lp.Point);
    }

    /// <summary>Traces the faces of the plane graph of the wall lines and takes the smallest one holding the point.</summary>
    private static List<BoundarySegment> SmallestLoopAround(List<(XYZ A, XYZ B, ElementId Id)> walls, XYZ point)
    {
        var nodes = new List<XYZ>();
        int Node(XYZ p)
        {
            var i = nodes.FindIndex(n => Math.Abs(n.X - p.X) < 1e-6 && Math.Abs(n.Y - p.Y) < 1e-6);
            if (i >= 0) return i;
            nodes.Add(new XYZ(p.X, p.Y, 0));
            return nodes.Count - 1;
        }
        var edges = walls.Select(w => (From: Node(w.A), To: Node(w.B), w.Id)).Where(e => e.From != e.To).ToList();
        var half = edges.SelectMany(e => new[] { (e.From, e.To, e.Id), (From: e.To, To: e.From, e.Id) }).ToList();
        double Angle(int from, int to) => Math.Atan2(nodes[to].Y - nodes[from].Y, nodes[to].X - nodes[from].X);
        var used = new HashSet<int>();
        List<BoundarySegment> best = new();
        var bestArea = double.MaxValue;
        for (var start = 0; start < half.Count; start++)
        {
            if (used.Contains(start)) continue;
            var face = new List<int>();
            var h = start;
            while (h >= 0 && used.Add(h) && face.Count <= half.Count)
            {
                face.Add(h);
                var (from, to, _) = half[h];
                // Next edge leaving `to`: the first one turning clockwise from the way back, so the face lies on the left.
                var back = Angle(to, from);
                h = Enumerable.Range(0, half.Count).Where(i => half[i].From == to && !(half[i].To == from && half[i].Id == half[h].Id))
                    .OrderBy(i => ((back - Angle(to, half[i].To)) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI))
                    .DefaultIfEmpty(-1).First();
            }
            if (h != start) continue;
            var loop = face.Select(i => new BoundarySegment(half[i].Id, Line.CreateBound(nodes[half[i].From], nodes[half[i].To]))).ToList();
            var area = SignedArea(loop);
            if (area > 1e-9 && area < bestArea && Holds(loop, point)) { best = loop; bestArea = area; }
        }
        return best;
    }

    private static double SignedArea(List<BoundarySegment> loop) =>
        loop.Sum(s => { var a = s.GetCurve().GetEndPoint(0); var b = s.GetCurve().GetEndPoint(1); return a.X * b.Y - b.X * a.Y; }) / 2;

    internal static bool Holds(List<BoundarySegment> loop, XYZ p)
    {
        var inside = false;
        foreach (var s in loop)
        {
            var a = s.GetCurve().GetEndPoint(0);
            var b = s.GetCurve().GetEndPoint(1);
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
        }
        return inside;
    }
}

/// <summary>One segment of a room or space boundary: the bounding element and its part of the loop.</summary>
public class BoundarySegment
{
    private readonly Curve _curve;

    internal BoundarySegment(ElementId elementId, Curve curve)
    {
        ElementId = elementId;
        _curve = curve;
    }

    public ElementId ElementId { get; }

    public Curve GetCurve() => _curve;
}

public class SpatialElementBoundaryOptions
{
}

public partial class Document
{
    /// <summary>The next free number among the rooms or spaces of the document, as the host numbers new ones.</summary>
    internal string UniqueNumber(BuiltInCategory category)
    {
        var n = 1;
        var taken = Elements.OfType<SpatialElement>().Where(e => e.Category?.BuiltInCategory == category).Select(e => e.Number).ToHashSet();
        while (taken.Contains(n.ToString())) n++;
        return n.ToString();
    }
}

public partial class Wall
{
    /// <summary>A straight wall on the level along the line (the host's Wall.Create).</summary>
    internal static Wall Create(Document document, Curve curve, ElementId levelId)
    {
        var wall = new Wall { LevelId = levelId, Location = new LocationCurve(curve) };
        document.AddElement(wall, BuiltInCategory.OST_Walls);
        wall.Name = document.UniqueName("Wall ");
        return wall;
    }
}

public partial class RevitLinkInstance
{
    private Document _linked;
    private Transform _transform = Transform.Identity;

    public Document GetLinkDocument() => _linked;

    public override Transform GetTransform() => _transform;

    /// <summary>Places a loaded link of the other model, moved by the transform.</summary>
    internal static RevitLinkInstance Create(Document host, Document linked, Transform transform)
    {
        var link = host.AddElement(new RevitLinkInstance { _linked = linked, _transform = transform }, BuiltInCategory.OST_RvtLinks);
        link.Name = linked.Title;
        return link;
    }
}

}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        /// <summary>True when the point lies inside the room's boundary, between its level and its top.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            if (Level == null || point.Z < Level.Elevation + BaseOffset - 1e-6 || point.Z > Level.Elevation + LimitOffset + 1e-6) return false;
            var loop = GetBoundarySegments(new SpatialElementBoundaryOptions());
            return loop.Count > 0 && Holds(loop[0].ToList(), point);
        }
    }
}
