// Stand-in for the Revit API (RevitAPI.dll): renaming a workset, as the model audit and the customer
// standards use it (the workset collector is enumerable in Collector.nonmod.cs).

namespace Autodesk.Revit.DB
{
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
