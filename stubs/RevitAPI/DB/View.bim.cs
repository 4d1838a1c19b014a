// Stand-in for the Revit API (RevitAPI.dll): workset visibility on a view and the temporary
// hide/isolate mode.
namespace Autodesk.Revit.DB;

public partial class View
{
    private readonly Dictionary<int, WorksetVisibility> _worksetVisibility = new();

    /// <summary>The elements isolated by the temporary hide/isolate mode; empty when it is off.</summary>
    internal HashSet<ElementId> TemporarilyIsolated { get; } = new();

    /// <summary>Sheets, schedules, legends and reports take no graphic overrides.</summary>
    public bool AreGraphicsOverridesAllowed() =>
        ViewType is not (ViewType.Schedule or ViewType.DrawingSheet or ViewType.Legend or ViewType.Report
            or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.PanelSchedule or ViewType.ColumnSchedule);

    public WorksetVisibility GetWorksetVisibility(WorksetId worksetId) =>
        _worksetVisibility.TryGetValue(worksetId.IntegerValue, out var v) ? v : WorksetVisibility.UseGlobalSetting;

    public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visibility)
    {
        if (!AreGraphicsOverridesAllowed()) throw new Exceptions.InvalidOperationException("The view does not allow workset visibility.");
        if (Document.GetWorksetTable().GetWorkset(worksetId) == null) throw new Exceptions.ArgumentException("The workset is not in the document.");
        Change(GetWorksetVisibility(worksetId), visibility, v => _worksetVisibility[worksetId.IntegerValue] = v);
    }

    /// <summary>The visibility in effect: the view's own setting, or the workset's default.</summary>
    public bool IsWorksetVisible(WorksetId worksetId) => GetWorksetVisibility(worksetId) switch
    {
        WorksetVisibility.Visible => true,
        WorksetVisibility.Hidden => false,
        _ => WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(Document).IsWorksetVisible(worksetId),
    };

    public bool CanUseTemporaryVisibilityModes() => !IsTemplate && AreGraphicsOverridesAllowed();

    public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
    {
        if (!CanUseTemporaryVisibilityModes()) throw new Exceptions.InvalidOperationException("The view has no temporary visibility modes.");
        TemporarilyIsolated.Clear();
        TemporarilyIsolated.UnionWith(elementIds);
    }

    public void DisableTemporaryViewMode(TemporaryViewMode mode)
    {
        if (mode == TemporaryViewMode.TemporaryHideIsolate) TemporarilyIsolated.Clear();
    }
}
