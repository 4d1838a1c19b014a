/*
 * Contract for computing non-modelable results from a document and config, with an optional
 * system-name filter.
 */
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Nonmodelable;

namespace LorroFen.Services.GALVODOR.Nonmodelable;

public interface INonmodelableCalculationService
{
    IReadOnlyList<NonmodelableCalculationResult> Calculate(Document doc, NonmodelableConfig config, IEnumerable<string>? systemNameFilter = null);
}
