// Stand-in for the Revit API (RevitAPI.dll): a model's sites (project locations) with their shared
// coordinates, and the central model path of a workshared model. A model starts with one site,
// "Internal", at the shared origin.
namespace Autodesk.Revit.DB;

public partial class ProjectPosition
{
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
    {
        EastWest = eastWest;
        NorthSouth = northSouth;
        Elevation = elevation;
        Angle = angle;
    }

    public double EastWest { get; set; }

    public double NorthSouth { get; set; }

    public double Elevation { get; set; }

    public double Angle { get; set; }
}

public partial class ProjectLocation : Instance
{
    /// <summary>Shared coordinates of the internal origin and the angle to true north.</summary>
    private ProjectPosition _origin = new(0, 0, 0, 0);

    internal ProjectLocation() { }

    /// <summary>Shared coordinates of a point of the model.</summary>
    public ProjectPosition GetProjectPosition(XYZ point)
    {
        var shared = ToShared().OfPoint(point);
        return new ProjectPosition(shared.X, shared.Y, shared.Z, _origin.Angle);
    }

    /// <summary>Sets the shared coordinates of a point of the model (moves the site).</summary>
    public void SetProjectPosition(XYZ point, ProjectPosition position)
    {
        var rotated = Transform.CreateRotation(XYZ.BasisZ, position.Angle).OfPoint(point);
        var origin = new ProjectPosition(position.EastWest - rotated.X, position.NorthSouth - rotated.Y, position.Elevation - rotated.Z, position.Angle);
        Change(_origin, origin, v => _origin = v);
    }

    /// <summary>From the model's internal coordinates to the shared ones.</summary>
    internal Transform ToShared()
    {
        var t = Transform.CreateRotation(XYZ.BasisZ, _origin.Angle);
        t.Origin = new XYZ(_origin.EastWest, _origin.NorthSouth, _origin.Elevation);
        return t;
    }
}

public partial class ProjectLocationSet : IEnumerable<ProjectLocation>
{
    private readonly List<ProjectLocation> _items;

    internal ProjectLocationSet(IEnumerable<ProjectLocation> items) => _items = items.ToList();

    public int Size => _items.Count;

    public bool IsEmpty => _items.Count == 0;

    public IEnumerator<ProjectLocation> GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Document
{
    private ProjectLocation _activeLocation;

    public ProjectLocation ActiveProjectLocation
    {
        get
        {
            if (_activeLocation == null)
            {
                // Every model has its internal site; it is made on first use so a model's element ids stay as built.
                _activeLocation = Add(new ProjectLocation { Name = "Internal" });
            }
            return _activeLocation;
        }
        set
        {
            if (value == null || value.Document != this) throw new Exceptions.ArgumentException("The location is not a site of this document.");
            _activeLocation = value;
        }
    }

    public ProjectLocationSet ProjectLocations
    {
        get
        {
            _ = ActiveProjectLocation;
            return new ProjectLocationSet(Elements.OfType<ProjectLocation>());
        }
    }

    /// <summary>The central model a workshared model was made from (a user-visible path).</summary>
    internal string CentralPath { get; set; } = string.Empty;

    public ModelPath GetWorksharingCentralModelPath() =>
        IsWorkshared && CentralPath.Length > 0 ? new ModelPath(CentralPath) : null;
}
