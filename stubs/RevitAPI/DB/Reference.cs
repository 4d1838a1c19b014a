// Stand-in for the Revit API (RevitAPI.dll): a reference to an element (or to an element of a linked
// model through its link instance), with the point where it was picked.
namespace Autodesk.Revit.DB;

public partial class Reference
{
    public Reference(Element element)
    {
        Element = element;
        ElementId = element.Id;
    }

    internal Element Element { get; }

    public ElementId ElementId { get; }

    public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;

    public XYZ GlobalPoint { get; internal set; }

    public string ConvertToStableRepresentation(Document document) =>
        LinkedElementId == ElementId.InvalidElementId ? $"{Element.UniqueId}" : $"{Element.UniqueId}:RVTLINK:{LinkedElementId}";

    public static Reference ParseFromStableRepresentation(Document document, string representation)
    {
        var parts = representation.Split(":RVTLINK:");
        var element = document.GetElement(parts[0]) ?? throw new Exceptions.ArgumentException("The reference is not of this document.");
        var r = new Reference(element);
        if (parts.Length > 1) r.LinkedElementId = new ElementId(long.Parse(parts[1]));
        return r;
    }
}
