// Stand-in for the Revit API (RevitAPI.dll): views. A view has a direction frame (right, up, view
// direction, origin), a scale and a crop box; a plan view belongs to a level.
namespace Autodesk.Revit.DB;

/// <summary>
/// Most view settings here are plain fields set through Change, but DetailLevel and CropBoxVisible
/// are bare auto-properties, while Revit needs an open transaction to change them.
/// CanCategoryBeHidden answers true for any category, whereas Revit gives false for categories the
/// view cannot hide. ViewPlan.Create takes any view family type and makes a floor plan of all but
/// ceiling plans; Revit rejects non-plan types and makes a structural plan an EngineeringPlan view.
/// </summary>
public enum ViewType
{
    Undefined,
    FloorPlan,
    EngineeringPlan,
    AreaPlan,
    CeilingPlan,
    Elevation,
    Section,
    Detail,
    ThreeD,
    Schedule,
    DraftingView,
    DrawingSheet,
    Legend,
    Report,
    ProjectBrowser,
    SystemBrowser,
    CostReport,
    LoadsReport,
    PresureLossReport,
    PanelSchedule,
    ColumnSchedule,
    Walkthrough,
    Rendering,
    Internal,
}

public enum ViewFamily
{
    Invalid,
    ThreeDimensional,
    Walkthrough,
    ImageView,
    Schedule,
    CostReport,
    LoadsReport,
    PressureLossReport,
    Legend,
    PanelSchedule,
    GraphicalColumnSchedule,
    StructuralPlan,
    Elevation,
    Section,
    Detail,
    CeilingPlan,
    AreaPlan,
    FloorPlan,
    Drafting,
    Sheet,
}

public enum ViewDetailLevel
{
    Undefined,
    Coarse,
    Medium,
    Fine,
}

public partial class View : Element
{
    private int _scale = 100;
    private ElementId _templateId = ElementId.InvalidElementId;
    private BoundingBoxXYZ _cropBox = new();
    private bool _cropBoxActive;
    private readonly HashSet<long> _hiddenCategories = new();

    internal View() { }

    public ViewType ViewType { get; internal set; }

    public bool IsTemplate { get; internal set; }

    public int Scale
    {
        get => _scale;
        set => Change(_scale, value, v => _scale = v);
    }

    public ElementId ViewTemplateId
    {
        get => _templateId;
        set => Change(_templateId, value, v => _templateId = v);
    }

    public virtual Level GenLevel => null;

    public XYZ Origin { get; internal set; } = XYZ.Zero;

    public XYZ RightDirection { get; internal set; } = XYZ.BasisX;

    public XYZ UpDirection { get; internal set; } = XYZ.BasisY;

    public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;

    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;

    public BoundingBoxXYZ CropBox
    {
        get => _cropBox;
        set => Change(_cropBox, value, v => _cropBox = v);
    }

    public bool CropBoxActive
    {
        get => _cropBoxActive;
        set => Change(_cropBoxActive, value, v => _cropBoxActive = v);
    }

    public bool CropBoxVisible { get; set; }

    public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId.Value);

    public void SetCategoryHidden(ElementId categoryId, bool hide) =>
        Change(GetCategoryHidden(categoryId), hide, h => { if (h) _hiddenCategories.Add(categoryId.Value); else _hiddenCategories.Remove(categoryId.Value); });

    public bool CanCategoryBeHidden(ElementId categoryId) => true;
}

public partial class ViewFamilyType : ElementType
{
    internal ViewFamilyType() { }

    public ViewFamily ViewFamily { get; internal set; }

    internal static ViewFamilyType Make(Document document, string name, ViewFamily family)
    {
        var type = Make<ViewFamilyType>(document, name);
        type.ViewFamily = family;
        return type;
    }
}

public partial class ViewPlan : View
{
    internal ViewPlan() { }

    private ElementId _levelId = ElementId.InvalidElementId;

    public override Level GenLevel => Document?.GetElement(_levelId) as Level;

    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType type) throw new Exceptions.ArgumentException("The view family type is not in the document.");
        if (document.GetElement(levelId) is not Level level) throw new Exceptions.ArgumentException("The level is not in the document.");
        var view = new ViewPlan
        {
            _levelId = levelId,
            ViewType = type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan,
            Origin = new XYZ(0, 0, level.Elevation),
        };
        view.SetTypeId(viewFamilyTypeId);
        document.AddElement(view);
        view.Name = document.UniqueName(level.Name + " ");
        return view;
    }
}

public partial class ViewSection : View
{
    internal ViewSection() { }
}

public partial class View3D : View
{
    internal View3D() { }
}
