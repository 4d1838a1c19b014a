// Stand-in for the Revit API (RevitAPIUI.dll): the running host session as an add-in sees it. It
// holds what the host would hand in: the active document.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public class UIApplication
{
    private static UIApplication _session;

    public UIApplication(Document activeDocument = null)
    {
        if (activeDocument != null) ActiveUIDocument = new UIDocument(activeDocument);
        _session = this;
    }

    public UIDocument ActiveUIDocument { get; }

    /// <summary>The session that external events run in: the last one started.</summary>
    internal static UIApplication Session => _session ??= new UIApplication();
}

public class UIDocument
{
    public UIDocument(Document document) => Document = document;

    public Document Document { get; }

    public Selection.Selection Selection { get; } = new();

    /// <summary>The elements the view was last zoomed to.</summary>
    internal IReadOnlyList<ElementId> Shown { get; private set; } = [];

    public void ShowElements(ElementId elementId) => ShowElements([elementId]);

    public void ShowElements(ICollection<ElementId> elementIds)
    {
        if (elementIds.Any(id => Document.GetElement(id) == null))
            throw new Exceptions.ArgumentException("An element to show is not in the document.");
        Shown = elementIds.ToList();
    }
}
