// Stand-in for the Revit API (RevitAPI.dll): ElementTransformUtils, moving and rotating an element by
// its location. A curve's line is transformed; a placed instance's point is moved and its orientation
// turned, so its connectors follow. Both changes go through the document, as in the host.
namespace Autodesk.Revit.DB;

public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementId, XYZ translation)
    {
        var element = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element is not in the document.");
        switch (element.Location)
        {
            case LocationCurve lc:
                lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(translation));
                break;
            case LocationPoint lp:
                lp.Point = lp.Point + translation;
                break;
            default:
                throw new Exceptions.ArgumentException("The element cannot be moved.");
        }
    }

    public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
    {
        var element = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element is not in the document.");
        var direction = axis.Direction;
        var rotation = Transform.CreateRotationAtPoint(direction, angle, axis.GetEndPoint(0));
        switch (element.Location)
        {
            case LocationCurve lc:
                lc.Curve = lc.Curve.CreateTransformed(rotation);
                break;
            case LocationPoint lp:
                lp.Point = rotation.OfPoint(lp.Point);
                var vertical = Math.Abs(Math.Abs(direction.Z) - 1) < 1e-9;
                if (element is FamilyInstance instance && (!vertical || !instance.Tilt.IsIdentity))
                    instance.Tilt = Transform.CreateRotation(direction, angle).Multiply(instance.Tilt);
                else
                    lp.Rotation += vertical && direction.Z < 0 ? -angle : angle;
                break;
            default:
                throw new Exceptions.ArgumentException("The element cannot be rotated.");
        }
    }
}
