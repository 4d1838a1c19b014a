/*
 * Restricts interactive picking to pipes, ducts, cable trays, conduits and family instances that
 * have an MEP model. Setting PreviousId rejects that one element, so a second pick cannot return
 * the element picked first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;

namespace LorroFen.Commands.MEP;

internal class MepElementSelectionFilter : ISelectionFilter
{
    /// <summary>
    /// Идентификатор ранее выбранного элемента, который нельзя выбрать повторно.
    /// </summary>
    public ElementId? PreviousId { get; set; }

    public bool AllowElement(Element element)
    {
        // The PreviousId check runs before the type test, so the excluded element is refused even
        // when its type would otherwise pass.
        if (PreviousId is not null && element.Id == PreviousId) return false;

        return element switch
        {
            Pipe or Duct or CableTray or Conduit => true,
            FamilyInstance { MEPModel: not null } => true,
            _ => false
        };
    }

    public bool AllowReference(Reference reference, XYZ position) => true;
}
