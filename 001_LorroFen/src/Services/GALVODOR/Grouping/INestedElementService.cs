/*
 * Tells whether an element is nested and finds a nested instance's parent element.
 */
#region Namespaces
using Autodesk.Revit.DB;
#endregion

namespace LorroFen.Services.GALVODOR.Grouping
{
    public interface INestedElementService
    {
        bool IsNestedElement(Element element);
        Element GetParentElement(FamilyInstance nestedElement);
    }
}
