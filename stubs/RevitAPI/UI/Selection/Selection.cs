// Stand-in for the Revit API (RevitAPIUI.dll): the user's selection in the active document.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public class Selection
{
    private List<ElementId> _ids = new();

    public ICollection<ElementId> GetElementIds() => _ids.ToList();

    public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
}
