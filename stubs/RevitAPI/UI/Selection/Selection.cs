// Stand-in for the Revit API (RevitAPIUI.dll): the user's selection in the active document, and the
// picks the user makes. A pick is answered from what a test queued (the user's clicks); with none
// left, the pick is cancelled, as when the user presses Esc.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum ObjectType
{
    Nothing,
    Element,
    PointOnElement,
    Edge,
    Face,
    LinkedElement,
    Subelement,
}

[Flags]
public enum ObjectSnapTypes
{
    None = 0,
    Endpoints = 1,
    Midpoints = 2,
    Nearest = 4,
    Intersections = 8,
}

public interface ISelectionFilter
{
    bool AllowElement(Element elem);

    bool AllowReference(Reference reference, XYZ position);
}

public partial class Selection
{
    private List<ElementId> _ids = new();

    public ICollection<ElementId> GetElementIds() => _ids.ToList();

    public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();

    /// <summary>The user's next clicks: references to pick, points to pick.</summary>
    internal Queue<Reference> References { get; } = new();

    internal Queue<XYZ> Points { get; } = new();

    public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
    {
        while (References.Count > 0)
        {
            var r = References.Dequeue();
            if (selectionFilter == null || (selectionFilter.AllowElement(r.Element) && selectionFilter.AllowReference(r, r.GlobalPoint)))
                return r;
        }
        throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
    }

    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
    {
        if (References.Count == 0) throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
        var picked = new List<Reference>();
        while (References.Count > 0)
        {
            var r = References.Dequeue();
            if (selectionFilter == null || selectionFilter.AllowElement(r.Element)) picked.Add(r);
        }
        return picked;
    }

    public XYZ PickPoint(string statusPrompt) => PickPoint(ObjectSnapTypes.None, statusPrompt);

    public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) =>
        Points.Count > 0 ? Points.Dequeue() : throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
}
