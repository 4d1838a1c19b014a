// Stand-in for the Revit API (RevitAPI.dll): element geometry as the host hands it out through
// Element.get_Geometry: solids with planar faces and straight edges, free curves and nested instance
// geometry. Faces, edges and curves carry references when the options ask for them.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract class GeometryObject
{
}

public partial class Options
{
    public bool ComputeReferences { get; set; }

    public bool IncludeNonVisibleObjects { get; set; }

    public View View { get; set; }

    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
}

public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) => _objects = objects.ToList();

    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _symbolGeometry;

    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
    {
        _symbolGeometry = symbolGeometry;
        Transform = transform;
    }

    /// <summary>
    /// GetInstanceGeometry below moves only the solids of the nested geometry by this transform, so
    /// its curves come back in the symbol's coordinates; Revit's GetInstanceGeometry gives every
    /// object in model coordinates.
    /// </summary>
    public Transform Transform { get; }

    /// <summary>The nested geometry placed in model coordinates (faces keep their references).</summary>
    public GeometryElement GetInstanceGeometry() =>
        new(_symbolGeometry.Select(o => o is Solid s ? s.Transformed(Transform) : o));
}

public abstract partial class Curve : GeometryObject
{
    public Reference Reference { get; internal set; }
}

public partial class Solid : GeometryObject
{
    internal Solid(List<Face> faces, List<Edge> edges)
    {
        Faces = new FaceArray(faces);
        Edges = new EdgeArray(edges);
    }

    public FaceArray Faces { get; }

    public EdgeArray Edges { get; }

    internal Solid Transformed(Transform t)
    {
        var faces = Faces.Cast<PlanarFace>().Select(f => new PlanarFace(t.OfPoint(f.Origin), t.OfVector(f.FaceNormal),
            f.EdgeLoops.Cast<EdgeArray>().Select(l => l.Select(e => e.Transformed(t)).ToList()).ToList()) { Reference = f.Reference }).ToList<Face>();
        return new Solid(faces, Edges.Select(e => e.Transformed(t)).ToList());
    }

    /// <summary>
    /// A box: centre line from <paramref name="start"/> to <paramref name="end"/>, the given width
    /// across it in plan and height in Z. Faces and edges refer to the owner by index.
    /// </summary>
    internal static Solid Box(Element owner, XYZ start, XYZ end, double width, double height, bool references)
    {
        var along = end - start;
        var u = new XYZ(along.X, along.Y, 0).IsZeroLength() ? XYZ.BasisX : new XYZ(along.X, along.Y, 0).Normalize();
        var v = XYZ.BasisZ.CrossProduct(u);
        var w = XYZ.BasisZ;
        var half = new[] { along.GetLength() / 2, width / 2, height / 2 };
        var center = (start + end) / 2;
        var axes = new[] { u, v, w };
        XYZ Corner(int a, int b, int c) => center + u * (a * half[0]) + v * (b * half[1]) + w * (c * half[2]);
        var faces = new List<Face>();
        var edges = new List<Edge>();
        var index = 0;
        for (var k = 0; k < 3; k++)
        {
            foreach (var sign in new[] { -1, 1 })
            {
                var n = axes[k] * sign;
                var p = axes[(k + 1) % 3] * half[(k + 1) % 3];
                var q = axes[(k + 2) % 3] * half[(k + 2) % 3];
                var o = center + n * half[k];
                var ring = new[] { o - p - q, o + p - q, o + p + q, o - p + q };
                var loop = Enumerable.Range(0, 4).Select(i => new Edge(ring[i], ring[(i + 1) % 4])).ToList();
                faces.Add(new PlanarFace(o, n, [loop]) { Reference = references ? Reference.Of(owner, index, "SURFACE") : null });
                index++;
            }
        }
        foreach (var (a, b) in new[] { (0, 1), (1, 2), (2, 3), (3, 0) })
        {
            int[] xs = [-1, 1, 1, -1], ys = [-1, -1, 1, 1];
            foreach (var c in new[] { -1, 1 })
                edges.Add(new Edge(Corner(xs[a], ys[a], c), Corner(xs[b], ys[b], c)) { Reference = references ? Reference.Of(owner, index++, "LINEAR") : null });
            edges.Add(new Edge(Corner(xs[a], ys[a], -1), Corner(xs[a], ys[a], 1)) { Reference = references ? Reference.Of(owner, index++, "LINEAR") : null });
        }
        return new Solid(faces, edges);
    }
}

public abstract partial class Face : GeometryObject
{
    public Reference Reference { get; internal set; }

    public EdgeArrayArray EdgeLoops { get; protected set; }
}

public partial class PlanarFace : Face
{
    internal PlanarFace(XYZ origin, XYZ normal, List<List<Edge>> loops)
    {
        Origin = origin;
        FaceNormal = normal.Normalize();
        EdgeLoops = new EdgeArrayArray(loops.Select(l => new EdgeArray(l)).ToList());
    }

    public XYZ Origin { get; }

    public XYZ FaceNormal { get; }
}

public partial class Edge : GeometryObject
{
    private readonly XYZ _start;
    private readonly XYZ _end;

    internal Edge(XYZ start, XYZ end)
    {
        _start = start;
        _end = end;
    }

    public Reference Reference { get; internal set; }

    /// <summary>The points along the edge: both ends of a straight edge.</summary>
    public IList<XYZ> Tessellate() => [_start, _end];

    internal Edge Transformed(Transform t) => new(t.OfPoint(_start), t.OfPoint(_end)) { Reference = Reference };
}

public partial class FaceArray : IEnumerable<Face>
{
    private readonly List<Face> _items;

    internal FaceArray(List<Face> items) => _items = items;

    public int Size => _items.Count;

    public bool IsEmpty => _items.Count == 0;

    /// <summary>
    /// The generic enumerator lets LINQ run on these arrays directly, with no Cast; Revit's
    /// FaceArray, EdgeArray and EdgeArrayArray enumerate only as non-generic IEnumerable.
    /// </summary>
    public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class EdgeArray : IEnumerable<Edge>
{
    private readonly List<Edge> _items;

    internal EdgeArray(List<Edge> items) => _items = items;

    public int Size => _items.Count;

    public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class EdgeArrayArray : IEnumerable<EdgeArray>
{
    private readonly List<EdgeArray> _items;

    internal EdgeArrayArray(List<EdgeArray> items) => _items = items;

    public int Size => _items.Count;

    public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
