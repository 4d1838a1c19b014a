// Stand-in for the Revit API (RevitAPI.dll): where a reference lies in the host model, which is what a
// dimension measures between (a grid's line, a face's plane, a curve's axis).
namespace Autodesk.Revit.DB;

public partial class Reference
{
    private XYZ _point;

    /// <summary>A reference to a part of an element's geometry.</summary>
    internal static Reference Of(Element owner, int index, string kind, XYZ point = null) =>
        new(owner) { Part = $"{index}:{kind}", _point = point };

    /// <summary>A point on the referenced geometry, in the coordinates of the element's document.</summary>
    internal XYZ Point
    {
        get
        {
            if (_point != null) return _point;
            if (LinkedElementId != ElementId.InvalidElementId && Element is RevitLinkInstance link)
            {
                var inner = link.GetLinkDocument()?.GetElement(LinkedElementId);
                if (inner == null) return null;
                var part = Part == "0:SURFACE" && inner is Grid ? string.Empty : Part;
                var p = PointOf(inner, part);
                return p == null ? null : link.GetTotalTransform().OfPoint(p);
            }
            return PointOf(Element, Part);
        }
    }

    private static XYZ PointOf(Element e, string part)
    {
        if (part.Length > 0)
        {
            var geometry = e.get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = true });
            foreach (var (reference, point) in Parts(geometry))
                if (reference.Part == part) return point;
            return null;
        }
        return e switch
        {
            Grid g => g.Curve.GetEndPoint(0),
            _ when e.Location is LocationCurve lc => lc.Curve.GetEndPoint(0),
            _ when e.Location is LocationPoint lp => lp.Point,
            _ => null,
        };
    }

    private static IEnumerable<(Reference, XYZ)> Parts(GeometryElement geometry)
    {
        if (geometry == null) yield break;
        foreach (var o in geometry)
        {
            switch (o)
            {
                case Curve c when c.Reference != null:
                    yield return (c.Reference, c.GetEndPoint(0));
                    break;
                case Solid s:
                    foreach (var f in s.Faces.OfType<PlanarFace>().Where(f => f.Reference != null)) yield return (f.Reference, f.Origin);
                    foreach (var edge in s.Edges.Where(x => x.Reference != null)) yield return (edge.Reference, edge.Tessellate()[0]);
                    break;
                case GeometryInstance gi:
                    foreach (var x in Parts(gi.GetInstanceGeometry())) yield return x;
                    break;
            }
        }
    }
}

public partial class ReferenceArray : System.Collections.IEnumerable
{
    private readonly List<Reference> _items = new();

    public int Size => _items.Count;

    public bool IsEmpty => _items.Count == 0;

    /// <summary>
    /// The indexer here is read-only, while Revit's ReferenceArray also lets an item be replaced
    /// through it.
    /// </summary>
    public Reference this[int index] => _items[index];

    public void Append(Reference reference) => _items.Add(reference ?? throw new Exceptions.ArgumentException("The reference is null."));

    public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
}
