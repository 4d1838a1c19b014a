// Stand-in for the Revit API (RevitAPI.dll): the boundary of a spatial element as loops of segments,
// each with the element that bounds it.
namespace Autodesk.Revit.DB;

public enum SpatialElementBoundaryLocation
{
    Finish,
    Center,
    CoreBoundary,
    CoreCenter,
}

public class SpatialElementBoundaryOptions
{
    public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
}

public class BoundarySegment
{
    private readonly Curve _curve;

    internal BoundarySegment(Curve curve, ElementId elementId)
    {
        _curve = curve;
        ElementId = elementId ?? ElementId.InvalidElementId;
    }

    public ElementId ElementId { get; }

    public ElementId LinkElementId => ElementId.InvalidElementId;

    public Curve GetCurve() => _curve;
}
