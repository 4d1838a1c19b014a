// Stand-in for the Revit API (RevitAPI.dll): what a workshared model adds for the worksets window —
// the default visibility of worksets, workset visibility and temporary isolation on a view, deleting
// worksets, and the element kinds the window sorts (CAD imports and links, point clouds, reference planes).
namespace Autodesk.Revit.DB;

public enum WorksetVisibility
{
    Visible,
    Hidden,
    UseGlobalSetting,
}

public enum TemporaryViewMode
{
    RevealHiddenElements,
    TemporaryHideIsolate,
    WorksharingDisplay,
}

public enum DeleteWorksetOption
{
    DeleteAllElements,
    MoveElementsToWorkset,
}

public class DeleteWorksetSettings
{
    public DeleteWorksetSettings(DeleteWorksetOption option, WorksetId worksetId)
    {
        DeleteWorksetOption = option;
        WorksetId = worksetId;
    }

    public DeleteWorksetOption DeleteWorksetOption { get; }

    public WorksetId WorksetId { get; }
}

/// <summary>Whether each workset shows on all views by default; one per document.</summary>
public class WorksetDefaultVisibilitySettings
{
    private readonly Document _document;

    private WorksetDefaultVisibilitySettings(Document document) => _document = document;

    public static WorksetDefaultVisibilitySettings GetWorksetDefaultVisibilitySettings(Document document) => new(document);

    public bool IsWorksetVisible(WorksetId worksetId) => !_document.HiddenByDefault.Contains(worksetId.IntegerValue);

    public void SetWorksetVisibility(WorksetId worksetId, bool visible)
    {
        _document.EnsureModifiable();
        if (_document.GetWorksetTable().GetWorkset(worksetId) == null) throw new Exceptions.ArgumentException("The workset is not in the document.");
        var wasVisible = IsWorksetVisible(worksetId);
        if (wasVisible == visible) return;
        Set(worksetId.IntegerValue, visible);
        _document.Changed(() => Set(worksetId.IntegerValue, wasVisible));
    }

    private void Set(int id, bool visible)
    {
        if (visible) _document.HiddenByDefault.Remove(id);
        else _document.HiddenByDefault.Add(id);
    }
}

public partial class ImportInstance : Instance
{
    internal ImportInstance() { }

    /// <summary>True for a linked CAD file, false for an imported one.</summary>
    public bool IsLinked { get; internal set; }
}

public partial class CADLinkType : ElementType
{
    internal CADLinkType() { }
}

public partial class PointCloudType : ElementType
{
    internal PointCloudType() { }
}

public partial class PointCloudInstance : Instance
{
    internal PointCloudInstance() { }
}

public partial class ReferencePlane : Element
{
    internal ReferencePlane() { }
}
