// Stand-in for the Revit API (RevitAPI.dll): grids (a named datum line) and the extent kinds a view
// shows them in.
namespace Autodesk.Revit.DB;

public enum DatumExtentType
{
    Model,
    ViewSpecific,
}

public partial class Grid : Element
{
    private Curve _curve;

    internal Grid() { }

    public Curve Curve => _curve;

    public static Grid Create(Document document, Line line)
    {
        var grid = document.AddElement(new Grid { _curve = line }, BuiltInCategory.OST_Grids);
        grid.Name = document.UniqueName(string.Empty);
        return grid;
    }

    /// <summary>The grid's line as a view shows it: the model line, on plans and sections only.</summary>
    public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
    {
        if (view is not (ViewPlan or ViewSection)) throw new Exceptions.ArgumentException("The view does not show datum extents.");
        return [_curve];
    }

    internal override GeometryElement Geometry(Options options)
    {
        var line = (Curve)_curve.Clone();
        if (options.ComputeReferences) line.Reference = new Reference(this);
        return new GeometryElement([line]);
    }
}
