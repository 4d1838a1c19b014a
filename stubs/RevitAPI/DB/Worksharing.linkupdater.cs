// Stand-in for the Revit API (RevitAPI.dll): the checkout status of an element without its owner's name.
namespace Autodesk.Revit.DB;

public static partial class WorksharingUtils
{
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) =>
        GetCheckoutStatus(document, elementId, out _);
}
