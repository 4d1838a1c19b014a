// Stand-in for the Revit API (RevitAPI.dll): an MEP space. Its boundary and area come from the walls
// around its point, as for a room (see SpatialElement.spaces.cs).
namespace Autodesk.Revit.DB.Mechanical;

public partial class Space : SpatialElement
{
}

public partial class Space
{
    /// <summary>True when the point lies inside the space's boundary, between its level and its top.</summary>
    public bool IsPointInSpace(XYZ point)
    {
        if (Level == null || point.Z < Level.Elevation + BaseOffset - 1e-6 || point.Z > Level.Elevation + LimitOffset + 1e-6) return false;
        var loop = GetBoundarySegments(new SpatialElementBoundaryOptions());
        return loop.Count > 0 && Holds(loop[0].ToList(), point);
    }
}
