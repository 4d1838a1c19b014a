// Stand-in for the Revit API (RevitAPI.dll): the element base class and the element kinds the add-in
// names. Plain objects: what a model would hold.
namespace Autodesk.Revit.DB;

public class Element
{
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

    public Document Document { get; internal set; }

    public virtual string Name { get; set; } = string.Empty;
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
