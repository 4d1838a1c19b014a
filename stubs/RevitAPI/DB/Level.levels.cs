// Stand-in for the Revit API (RevitAPI.dll): a level's model extents as a section or elevation
// shows them. Until set, a level spans the width of the view's crop box; SetCurveInView moves its ends.
namespace Autodesk.Revit.DB;

public partial class Level
{
    private (XYZ Start, XYZ End)? _extent;

    public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
    {
        CheckView(view);
        var (start, end) = _extent ?? (view.Origin + view.RightDirection * view.CropBox.Min.X,
                                       view.Origin + view.RightDirection * view.CropBox.Max.X);
        return [Line.CreateBound(new XYZ(start.X, start.Y, Elevation), new XYZ(end.X, end.Y, Elevation))];
    }

    public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve)
    {
        CheckView(view);
        if (curve is not Line line) throw new Exceptions.ArgumentException("The curve is not a bound line.");
        var (start, end) = (line.GetEndPoint(0), line.GetEndPoint(1));
        if (Math.Abs(start.Z - Elevation) > 1e-6 || Math.Abs(end.Z - Elevation) > 1e-6)
            throw new Exceptions.ArgumentException("The curve is not in the plane of the datum.");
        Change(_extent, (start, end), v => _extent = v);
    }

    private void CheckView(View view)
    {
        if (view is not ViewSection || view.IsTemplate || view.Document != Document)
            throw new Exceptions.ArgumentException("The view does not show the datum's extents.");
    }
}
