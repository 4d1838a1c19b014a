// Stand-in for the Revit API (RevitAPI.dll): the workset collector enumerated directly, and renaming
// a workset, as the model audit and the customer standards use them.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        public IEnumerator<Workset> GetEnumerator() => ToWorksets().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class WorksetTable
    {
        public static void RenameWorkset(Document document, WorksetId worksetId, string name)
        {
            document.EnsureModifiable();
            var workset = document.Worksets.FirstOrDefault(w => w.Id == worksetId) ?? throw new Exceptions.ArgumentException("The workset is not in the document.");
            if (!IsWorksetNameUnique(document, name)) throw new Exceptions.ArgumentException("The workset name is not unique.");
            var old = workset.Name;
            workset.Name = name;
            document.Changed(() => workset.Name = old);
        }
    }
}
