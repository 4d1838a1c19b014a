// Stand-in for the Revit API (RevitAPI.dll): the element base class and the element kinds the add-in
// names. Plain objects: what a model would hold.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public class Element
{
    private readonly Dictionary<Guid, Entity> _entities = new();

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

    public Document Document { get; internal set; }

    public virtual string Name { get; set; } = string.Empty;

    /// <summary>The stored entity of the schema, or an invalid one when the element has none.</summary>
    public Entity GetEntity(Schema schema) =>
        _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

    public void SetEntity(Entity entity)
    {
        Document.EnsureModifiable();
        var guid = entity.Schema.GUID;
        var had = _entities.TryGetValue(guid, out var old);
        _entities[guid] = entity.Copy();
        Document.Changed(() => { if (had) _entities[guid] = old; else _entities.Remove(guid); });
    }
}

public class ProjectInfo : Element
{
}

public class Instance : Element
{
}

public class RevitLinkInstance : Instance
{
}

public class HostObject : Element
{
}

public class Wall : HostObject
{
}

public class View : Element
{
}

public class ViewSection : View
{
}

public class SpatialElement : Element
{
}
