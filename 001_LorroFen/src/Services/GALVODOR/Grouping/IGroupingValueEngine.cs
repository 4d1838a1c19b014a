/*
 * Computes the grouping value of one element from its family name, a nested flag, a category
 * lookup, active family exceptions and the rules configuration. A second method maps assigned
 * values to numbered values against a sort order reference list.
 */
#region Namespaces
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Grouping;
using System.Collections.Generic;
#endregion

namespace LorroFen.Services.GALVODOR.Grouping
{
    public interface IGroupingValueEngine
    {
        string DetermineValue(Document doc, Element element, string familyName, bool isNested,
                              Dictionary<string, string> categoryLookup,
                              IReadOnlyList<FamilyException> activeFamilyExceptions,
                              GroupingRulesConfig config);

        Dictionary<string, string> CreateNumberedValues(List<string> assignedValues, List<string> sortOrderReference);
    }
}
