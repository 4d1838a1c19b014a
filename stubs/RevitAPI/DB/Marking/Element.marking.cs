// Stand-in for the Revit API (RevitAPI.dll): an element's geometry. Elements without a shape of their
// own give none.
namespace Autodesk.Revit.DB;

public partial class Element
{
    public GeometryElement get_Geometry(Options options) => Geometry(options ?? new Options());

    internal virtual GeometryElement Geometry(Options options) => null;
}

public partial class MEPCurve
{
    /// <summary>
    /// A pipe (and any curve in a coarse view) shows its axis line; ducts and trays are boxes of their
    /// width and height about the axis, with the axis line as well when the view is coarse.
    /// </summary>
    internal override GeometryElement Geometry(Options options)
    {
        if (Location is not LocationCurve { Curve: Line line }) return null;
        var objects = new List<GeometryObject>();
        var coarse = (options.View?.DetailLevel ?? options.DetailLevel) == ViewDetailLevel.Coarse;
        var round = Shape == ConnectorProfileType.Round;
        if (!round) objects.Add(Solid.Box(this, line.GetEndPoint(0), line.GetEndPoint(1), Width, Height, options.ComputeReferences));
        if (round || coarse)
        {
            var axis = (Line)line.Clone();
            if (options.ComputeReferences) axis.Reference = Reference.Of(this, 100, "LINEAR", line.GetEndPoint(0));
            objects.Add(axis);
        }
        return new GeometryElement(objects);
    }
}
