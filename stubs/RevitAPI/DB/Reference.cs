// Stand-in for the Revit API (RevitAPI.dll): a reference to an element (or to an element of a linked
// model through its link instance), with the point where it was picked. A reference to a part of an
// element's geometry (a face, an edge, an axis line) carries that part's index and kind, written in
// the host's stable form "uid:index:KIND"; a linked one "linkUid:0:RVTLINK:linkedId:index:KIND".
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

    /// <summary>The geometry part: "index:KIND", empty for the element as a whole.</summary>
    internal string Part { get; set; } = string.Empty;

    public string ConvertToStableRepresentation(Document document)
    {
        var tail = Part.Length == 0 ? string.Empty : ":" + Part;
        return LinkedElementId == ElementId.InvalidElementId
            ? Element.UniqueId + tail
            : $"{Element.UniqueId}:0:RVTLINK:{LinkedElementId}{(tail.Length == 0 ? ":0:SURFACE" : tail)}";
    }

    public static Reference ParseFromStableRepresentation(Document document, string representation)
    {
        var tokens = representation.Split(':');
        var element = document.GetElement(tokens[0]) ?? throw new Exceptions.ArgumentException("The reference is not of this document.");
        var r = new Reference(element);
        if (tokens.Length >= 4 && tokens[2] == "RVTLINK")
        {
            if (!long.TryParse(tokens[3], out var linked)) throw new Exceptions.ArgumentException("The stable representation is not valid.");
            r.LinkedElementId = new ElementId(linked);
            r.Part = tokens.Length > 4 ? string.Join(":", tokens.Skip(4)) : string.Empty;
        }
        else if (tokens.Length > 1)
        {
            r.Part = string.Join(":", tokens.Skip(1));
        }
        return r;
    }
}
