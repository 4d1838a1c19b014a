// Stand-in for the Revit API (RevitAPI.dll): borrowing elements and worksets in a workshared model.
namespace Autodesk.Revit.DB;

public static partial class WorksharingUtils
{
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) =>
        GetCheckoutStatus(document, elementId, out _);

    /// <summary>Takes the elements nobody else owns for this user; returns those now owned.</summary>
    public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementIds)
    {
        if (!document.IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
        var taken = new List<ElementId>();
        foreach (var id in elementIds)
        {
            if (GetCheckoutStatus(document, id) == CheckoutStatus.OwnedByOtherUser) continue;
            document.Owners[id.Value] = document.UserName;
            taken.Add(id);
        }
        return taken;
    }

    /// <summary>Takes the worksets nobody else owns for this user; returns those now owned.</summary>
    public static ISet<WorksetId> CheckoutWorksets(Document document, ICollection<WorksetId> worksetIds)
    {
        if (!document.IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
        var taken = new HashSet<WorksetId>();
        foreach (var workset in worksetIds.Select(id => document.GetWorksetTable().GetWorkset(id)).Where(w => w != null))
        {
            if (workset.Owner.Length > 0 && workset.Owner != document.UserName) continue;
            workset.Owner = document.UserName;
            taken.Add(workset.Id);
        }
        return taken;
    }
}
