// Stand-in for the Revit API (RevitAPI.dll): the elements that go with an element when it is deleted
// (insulation of a pipe, nested instances), narrowed by a filter.
namespace Autodesk.Revit.DB;

public partial class Element
{
    public IList<ElementId> GetDependentElements(ElementFilter filter) =>
        Document.Elements.Where(e => e.DependsOn(this) && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();
}
