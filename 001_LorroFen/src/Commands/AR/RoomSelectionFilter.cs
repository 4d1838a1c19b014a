using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;

namespace LorroFen.Commands.AR;

/// <summary>
/// Admits placed rooms only (with an area and a location), as every other room list of the window does.
/// </summary>
internal class RoomSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element element) => element is Room { Area: > 0, Location: not null };

    public bool AllowReference(Reference reference, XYZ position) => false;
}
