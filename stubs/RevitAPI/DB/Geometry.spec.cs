// Stand-in for the Revit API (RevitAPI.dll): the area of a planar face and the volume of a solid,
// computed from the face loops (Newell's method and the divergence theorem).
namespace Autodesk.Revit.DB;

public abstract partial class Face
{
    public virtual double Area => 0;
}

public partial class PlanarFace
{
    public override double Area
    {
        get
        {
            double area = 0;
            bool outer = true;
            foreach (EdgeArray loop in EdgeLoops)
            {
                var points = loop.Select(e => e.Tessellate()[0]).ToList();
                var n = XYZ.Zero;
                for (var i = 0; i < points.Count; i++)
                    n += points[i].CrossProduct(points[(i + 1) % points.Count]);
                // The first loop bounds the face; later loops are holes in it.
                area += (outer ? 1 : -1) * Math.Abs(n.DotProduct(FaceNormal)) / 2;
                outer = false;
            }
            return area;
        }
    }
}

public partial class Solid
{
    public double Volume => Math.Abs(Faces.OfType<PlanarFace>().Sum(f => f.Origin.DotProduct(f.FaceNormal) * f.Area) / 3);
}
