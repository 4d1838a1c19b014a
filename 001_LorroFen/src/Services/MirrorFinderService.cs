/*
 * Finds family instances whose Mirrored flag is set, across the whole document or, when
 * activeViewOnly is true, only among elements visible in the active view.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Services.Common;

namespace LorroFen.Services;

public class MirrorFinderService : IMirrorFinderService
{
    public IEnumerable<FamilyInstance> GetMirroredElements(Document doc, bool activeViewOnly)
    {
        FilteredElementCollector collector = activeViewOnly
            ? new FilteredElementCollector(doc, doc.ActiveView.Id)
            : new FilteredElementCollector(doc);

        return collector.OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(x => x.Mirrored);
    }
}
