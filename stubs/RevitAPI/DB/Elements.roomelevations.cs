// Stand-in for the Revit API (RevitAPI.dll): what room elevations read of walls, doors, columns and
// links: a wall's side and thickness, a door's rooms, an element's model extent;
// and the test-model helper that places walls.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

public partial class Element
{
    /// <summary>The element's model extent (null: none), in its document's coordinates.</summary>
    internal BoundingBoxXYZ Extent { get; set; }
}

public partial class Wall
{
    private bool _flipped;

    /// <summary>Thickness, feet.</summary>
    public double Width { get; internal set; }

    /// <summary>The exterior side: left of the location line's direction, or right when flipped.</summary>
    public XYZ Orientation
    {
        get
        {
            var line = (Location as LocationCurve)?.Curve;
            if (line == null) return XYZ.BasisY;
            var d = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            var left = new XYZ(-d.Y, d.X, 0);
            return _flipped ? -left : left;
        }
    }

    public bool Flipped => _flipped;

    /// <summary>A straight wall for a test model: location line, thickness, height above the level.</summary>
    internal static Wall Make(Document document, Line line, Level level, double width, double height, string typeName = "Wall")
    {
        var wall = new Wall { Width = width, LevelId = level.Id };
        wall.Location = new LocationCurve(line);
        var a = line.GetEndPoint(0);
        var b = line.GetEndPoint(1);
        var d = (b - a).Normalize();
        var n = new XYZ(-d.Y, d.X, 0) * (width / 2);
        var corners = new[] { a + n, a - n, b + n, b - n };
        wall.Extent = new BoundingBoxXYZ
        {
            Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), level.Elevation),
            Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), level.Elevation + height),
        };
        document.AddElement(wall, BuiltInCategory.OST_Walls);
        wall.Name = typeName;
        return wall;
    }

    internal void Flip() => _flipped = !_flipped;
}

public partial class FamilyInstance
{
    public Room FromRoom { get; internal set; }

    public Room ToRoom { get; internal set; }
}

public partial class Document
{
    /// <summary>The placed room whose volume holds the point; null for none.</summary>
    public Room GetRoomAtPoint(XYZ point) => Elements.OfType<Room>().FirstOrDefault(r => r.Contains(point));
}

public partial class ElementType
{
    /// <summary>A copy of the type under a new name, with its parameters and their values.</summary>
    public ElementType Duplicate(string name)
    {
        if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
            throw new Exceptions.ArgumentException("The name is already in use.");
        var copy = (ElementType)Activator.CreateInstance(GetType(), true)!;
        copy.FamilyName = FamilyName;
        Document.AddElement(copy, Category?.BuiltInCategory ?? BuiltInCategory.INVALID);
        copy.Name = name;
        foreach (Parameter p in Parameters)
        {
            object value = p.StorageType switch
            {
                StorageType.String => p.AsString(),
                StorageType.Double => p.HasValue ? p.AsDouble() : null,
                StorageType.Integer => p.HasValue ? p.AsInteger() : null,
                StorageType.ElementId => p.AsElementId(),
                _ => null,
            };
            copy.AddParameter(p.Definition.Name, p.StorageType, value, p.IsReadOnly,
                (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID);
        }
        return copy;
    }
}
