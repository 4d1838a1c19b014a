// Stand-in for the Revit API (RevitAPI.dll): detail curves drawn in a view (doc.Create.NewDetailCurve).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

public partial class Document
{
    public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
    {
        if (view == null || view.Document != _document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not of this document.");
        if (view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves cannot be drawn in a 3D view.");
        // Unlike Revit, this stub does not check that the curve lies in the view's plane.
        var curve = new DetailCurve { OwnerViewId = view.Id, GeometryCurve = geometryCurve };
        return _document.AddElement(curve, BuiltInCategory.OST_Lines);
    }
}
