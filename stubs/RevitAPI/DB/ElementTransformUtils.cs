// Stand-in for the Revit API (RevitAPI.dll): ElementTransformUtils.MoveElement — moves an element's
// location (point or curve) by a vector; like any change it needs an open transaction.
namespace Autodesk.Revit.DB;

public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
    {
        var element = document.GetElement(elementToMove)
            ?? throw new Exceptions.ArgumentException("The element is not in the document.");
        switch (element.Location)
        {
            case LocationPoint point:
                point.Point = point.Point + translation;
                break;
            case LocationCurve curve:
                curve.Curve = curve.Curve.CreateTransformed(Transform.CreateTranslation(translation));
                break;
            default:
                throw new Exceptions.ArgumentException("The element has no location to move.");
        }
    }
}
