// Stand-in for the Revit API (RevitAPI.dll): duplicating views and a plan's view range.
namespace Autodesk.Revit.DB;

public enum ViewDuplicateOption
{
    Duplicate,
    AsDependent,
    WithDetailing,
}

public enum PlanViewPlane
{
    TopClipPlane,
    CutPlane,
    BottomClipPlane,
    UnderlayBottom,
    ViewDepthPlane,
}

public partial class View
{
    /// <summary>
    /// Only non-template plans pass, and dependent copies are refused, whereas Revit also
    /// duplicates sections, 3D and other views and allows dependent plans.
    /// </summary>
    public bool CanViewBeDuplicated(ViewDuplicateOption option) => this is ViewPlan && !IsTemplate && option != ViewDuplicateOption.AsDependent;

    /// <summary>A copy of the plan with the same frame, scale, crop, detail level and template.</summary>
    public ElementId Duplicate(ViewDuplicateOption option)
    {
        if (!CanViewBeDuplicated(option) || this is not ViewPlan plan) throw new Exceptions.InvalidOperationException("The view cannot be duplicated.");
        // WithDetailing copies no detail elements here, unlike Revit.
        var copy = ViewPlan.Create(Document, GetTypeId(), plan.GenLevel?.Id ?? ElementId.InvalidElementId);
        copy.Origin = Origin;
        copy.RightDirection = RightDirection;
        copy.UpDirection = UpDirection;
        copy.ViewDirection = ViewDirection;
        copy.Scale = Scale;
        copy.CropBox = CropBox;
        copy.CropBoxActive = CropBoxActive;
        copy.DetailLevel = DetailLevel;
        copy.ViewTemplateId = ViewTemplateId;
        copy.Name = Document.UniqueName(Name + " Copy ");
        return copy.Id;
    }
}

public partial class ViewPlan
{
    private PlanViewRange _viewRange;

    /// <summary>The host's default range: top 2300 mm, cut 1200 mm, bottom and depth at the level.</summary>
    public PlanViewRange GetViewRange() => new(_viewRange ??= new PlanViewRange(GenLevel?.Id ?? ElementId.InvalidElementId));
}

public partial class PlanViewRange
{
    private readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> _planes = new();

    internal PlanViewRange(ElementId levelId)
    {
        foreach (var plane in Enum.GetValues<PlanViewPlane>()) _planes[plane] = (levelId, 0);
        _planes[PlanViewPlane.TopClipPlane] = (levelId, 2300 / 304.8);
        _planes[PlanViewPlane.CutPlane] = (levelId, 1200 / 304.8);
    }

    internal PlanViewRange(PlanViewRange source) => _planes = new(source._planes);

    public ElementId GetLevelId(PlanViewPlane plane) => _planes[plane].Level;

    public double GetOffset(PlanViewPlane plane) => _planes[plane].Offset;
}
