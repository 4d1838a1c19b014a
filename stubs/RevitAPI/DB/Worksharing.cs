// Stand-in for the Revit API (RevitAPI.dll): worksets and element ownership of a workshared model.
namespace Autodesk.Revit.DB;

/// <summary>
/// Worksets live in the document's list and element ownership in its Owners map keyed by element id
/// value, and every query here reads those collections directly.
/// </summary>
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

public partial class Workset
{
    internal Workset(WorksetId id, string name, WorksetKind kind)
    {
        Id = id;
        Name = name;
        Kind = kind;
    }

    public WorksetId Id { get; }

    public string Name { get; internal set; }

    public bool IsOpen { get; internal set; } = true;

    public bool IsEditable { get; internal set; } = true;

    public string Owner { get; internal set; } = string.Empty;

    public static Workset Create(Document document, string name)
    {
        document.EnsureModifiable();
        if (!document.IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
        if (!WorksetTable.IsWorksetNameUnique(document, name)) throw new Exceptions.ArgumentException("The workset name is not unique.");
        var workset = new Workset(new WorksetId(document.Worksets.Max(w => w.Id.IntegerValue) + 1), name, WorksetKind.UserWorkset);
        document.Worksets.Add(workset);
        document.Changed(() => document.Worksets.Remove(workset));
        return workset;
    }

    public WorksetKind Kind { get; }
}

public partial class FilteredWorksetCollector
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

public static partial class WorksharingUtils
{
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
    {
        owner = document.Owners.TryGetValue(elementId.Value, out var user) ? user : string.Empty;
        if (owner.Length == 0) return CheckoutStatus.NotOwned;
        return owner == document.UserName ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
    }

    /// <summary>
    /// Only UpdatedInCentral or CurrentWithCentral come back here; Revit also reports
    /// NotYetInCentral for new, unsynchronized elements and DeletedInCentral for elements deleted
    /// there.
    /// </summary>
    public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) =>
        document.UpdatedInCentral.Contains(elementId.Value) ? ModelUpdatesStatus.UpdatedInCentral : ModelUpdatesStatus.CurrentWithCentral;
}

public partial class WorksetTable
{
    private readonly Document _document;

    internal WorksetTable(Document document) => _document = document;

    public Workset GetWorkset(WorksetId id) => _document.Worksets.FirstOrDefault(w => w.Id == id);

    public WorksetId GetActiveWorksetId() => _document.ActiveWorksetId;

    public void SetActiveWorksetId(WorksetId id)
    {
        if (GetWorkset(id) == null) throw new Exceptions.ArgumentException("The workset is not in the document.");
        _document.ActiveWorksetId = id;
    }

    public static bool IsWorksetNameUnique(Document document, string name) =>
        document.Worksets.All(w => !string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
}
