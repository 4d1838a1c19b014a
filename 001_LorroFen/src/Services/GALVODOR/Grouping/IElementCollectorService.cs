/*
 * Collects elements of the named categories into a list, with nested elements optional.
 */
#region Namespaces
using System.Collections.Generic;
using Autodesk.Revit.DB;
#endregion

namespace LorroFen.Services.GALVODOR.Grouping
{
    public interface IElementCollectorService
    {
        List<Element> CollectElementsByCategories(Document doc, List<string> categoryNames, bool includeNested);
    }
}
