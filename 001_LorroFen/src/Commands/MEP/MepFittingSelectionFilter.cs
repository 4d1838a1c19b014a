using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Допускает экземпляры семейств с MEP-моделью — фитинги и оборудование,
/// которое можно повернуть.
/// </summary>
internal class MepFittingSelectionFilter : ISelectionFilter
{
    /// <summary>
    /// Same rule as the fitting branch of the MEP element filter, but plain curves are refused
    /// because they are not rotated about a port.
    /// </summary>
    public bool AllowElement(Element element)
    {
        return element is FamilyInstance { MEPModel: not null };
    }

    public bool AllowReference(Reference reference, XYZ position) => true;
}
