// Stand-in for the Revit API (RevitAPI.dll): renaming and deleting user worksets.
namespace Autodesk.Revit.DB;

public partial class WorksetTable
{
    /// <summary>
    /// Renames and deletes user worksets in the document's own workset list. Ownership is a name
    /// compared with the document's user name, and each change records an undo action through
    /// document.Changed that restores the old name, the elements' workset ids or the list position.
    /// </summary>
    public static void RenameWorkset(Document document, WorksetId worksetId, string name)
    {
        document.EnsureModifiable();
        var workset = document.GetWorksetTable().GetWorkset(worksetId);
        if (workset == null || workset.Kind != WorksetKind.UserWorkset) throw new Exceptions.ArgumentException("The id is not a user workset of the document.");
        if (string.IsNullOrWhiteSpace(name)) throw new Exceptions.ArgumentException("The workset name is empty.");
        if (OwnedByOther(document, workset)) throw new Exceptions.InvalidOperationException("The workset is owned by another user.");
        if (document.Worksets.Any(w => w != workset && string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new Exceptions.ArgumentException("The workset name is not unique.");
        var old = workset.Name;
        workset.Name = name;
        document.Changed(() => workset.Name = old);
    }

    /// <summary>
    /// A user workset may go when nobody else owns it or its elements, it is not the active one and,
    /// for a move, the target is another open user workset.
    /// </summary>
    public static bool CanDeleteWorkset(Document document, WorksetId worksetId, DeleteWorksetSettings settings)
    {
        var table = document.GetWorksetTable();
        var workset = table.GetWorkset(worksetId);
        if (workset == null || workset.Kind != WorksetKind.UserWorkset) return false;
        if (worksetId == document.ActiveWorksetId || OwnedByOther(document, workset)) return false;
        if (document.Elements.Any(e => e.WorksetId == worksetId
                                       && WorksharingUtils.GetCheckoutStatus(document, e.Id) == CheckoutStatus.OwnedByOtherUser))
            return false;
        if (settings.DeleteWorksetOption == DeleteWorksetOption.DeleteAllElements) return true;
        var target = table.GetWorkset(settings.WorksetId);
        return target != null && target != workset && target.Kind == WorksetKind.UserWorkset && target.IsOpen;
    }

    public static void DeleteWorkset(Document document, WorksetId worksetId, DeleteWorksetSettings settings)
    {
        document.EnsureModifiable();
        if (!CanDeleteWorkset(document, worksetId, settings)) throw new Exceptions.ArgumentException("The workset cannot be deleted.");
        var workset = document.GetWorksetTable().GetWorkset(worksetId);
        var members = document.Elements.Where(e => e.WorksetId == worksetId).ToList();
        if (settings.DeleteWorksetOption == DeleteWorksetOption.DeleteAllElements)
        {
            document.Delete(members.Select(e => e.Id).ToList());
        }
        else
        {
            foreach (var e in members) e.WorksetId = settings.WorksetId;
            document.Changed(() => { foreach (var e in members) e.WorksetId = worksetId; });
        }
        var index = document.Worksets.IndexOf(workset);
        document.Worksets.RemoveAt(index);
        document.Changed(() => document.Worksets.Insert(index, workset));
    }

    private static bool OwnedByOther(Document document, Workset workset) =>
        workset.Owner.Length > 0 && workset.Owner != document.UserName;
}
