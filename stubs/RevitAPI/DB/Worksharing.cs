// Stand-in for the Revit API (RevitAPI.dll): worksets and element ownership of a workshared model.
namespace Autodesk.Revit.DB;

public enum WorksetKind
{
    UserWorkset,
    FamilyWorkset,
    StandardWorkset,
    ViewWorkset,
    OtherWorkset,
}

public enum CheckoutStatus
{
    OwnedByCurrentUser,
    OwnedByOtherUser,
    NotOwned,
}

public enum ModelUpdatesStatus
{
    CurrentWithCentral,
    UpdatedInCentral,
    DeletedInCentral,
    NotYetInCentral,
}

public class Workset
{
    internal Workset(WorksetId id, string name, WorksetKind kind)
    {
        Id = id;
        Name = name;
        Kind = kind;
    }

    public WorksetId Id { get; }

    public string Name { get; }

    public WorksetKind Kind { get; }
}

public class FilteredWorksetCollector
{
    private readonly Document _document;
    private WorksetKind? _kind;

    public FilteredWorksetCollector(Document document) => _document = document;

    public FilteredWorksetCollector OfKind(WorksetKind kind)
    {
        _kind = kind;
        return this;
    }

    public IList<Workset> ToWorksets() =>
        _document.Worksets.Where(w => _kind == null || w.Kind == _kind).ToList();
}

public static class WorksharingUtils
{
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
    {
        owner = document.Owners.TryGetValue(elementId.Value, out var user) ? user : string.Empty;
        if (owner.Length == 0) return CheckoutStatus.NotOwned;
        return owner == document.UserName ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
    }

    public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) =>
        document.UpdatedInCentral.Contains(elementId.Value) ? ModelUpdatesStatus.UpdatedInCentral : ModelUpdatesStatus.CurrentWithCentral;
}
