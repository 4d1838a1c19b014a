// Stand-in for the Revit API (RevitAPI.dll): an element's geometry. MEP curves and walls are boxes about
// their line; a placed family is its symbol's extent box, placed by its transform. Elements without a
// shape of their own give none.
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

public partial class Wall
{
    /// <summary>A straight wall is a box about its location line: its thickness across, its extent's height.</summary>
    internal override GeometryElement Geometry(Options options)
    {
        if (Location is not LocationCurve { Curve: Line line } || Extent == null) return null;
        XYZ At(XYZ p) => new(p.X, p.Y, (Extent.Min.Z + Extent.Max.Z) / 2);
        return new GeometryElement([Solid.Box(this, At(line.GetEndPoint(0)), At(line.GetEndPoint(1)), Width, Extent.Max.Z - Extent.Min.Z, options.ComputeReferences)]);
    }
}

public partial class FamilyInstance
{
    /// <summary>The symbol's extent (a box in the family's coordinates) as an instance placed by the transform.</summary>
    internal override GeometryElement Geometry(Options options)
    {
        if (Symbol?.Extent is not { } box) return null;
        var (mid, size) = ((box.Min + box.Max) / 2, box.Max - box.Min);
        var solid = Solid.Box(this, new XYZ(box.Min.X, mid.Y, mid.Z), new XYZ(box.Max.X, mid.Y, mid.Z), size.Y, size.Z, options.ComputeReferences);
        return new GeometryElement([new GeometryInstance(new GeometryElement([solid]), GetTransform())]);
    }

    /// <summary>Its own extent when it has one, otherwise the box about its placed geometry.</summary>
    public override BoundingBoxXYZ get_BoundingBox(View view)
    {
        if (Extent != null || Geometry(new Options()) is not { } geometry) return base.get_BoundingBox(view);
        var points = geometry.OfType<GeometryInstance>().SelectMany(g => g.GetInstanceGeometry()).OfType<Solid>()
            .SelectMany(s => s.Edges.SelectMany(e => e.Tessellate())).ToList();
        return new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
        };
    }
}
