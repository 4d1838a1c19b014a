// Stand-in for the Revit API (RevitAPI.dll): sheets and the viewports that place views on them. A
// viewport shows its view's crop box at the view's scale, centred on its box centre; the projection of
// a view is its crop box frame (model → view coordinates).
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

public partial class ViewSheet : View
{
    private string _number = string.Empty;

    internal ViewSheet() { }

    public string SheetNumber
    {
        get => _number;
        set
        {
            if (Document != null && Document.Elements.OfType<ViewSheet>().Any(s => s != this && string.Equals(s.SheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                throw new Exceptions.ArgumentException("The sheet number is already in use.");
            Change(_number, value, v => _number = v);
        }
    }

    /// <summary>A new sheet; with a title block type, an instance of it at the sheet's origin.</summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        var block = titleBlockTypeId == ElementId.InvalidElementId ? null : document.GetElement(titleBlockTypeId) as FamilySymbol;
        if (titleBlockTypeId != ElementId.InvalidElementId && block == null)
            throw new Exceptions.ArgumentException("The title block type is not in the document.");
        var sheet = new ViewSheet { ViewType = ViewType.DrawingSheet, Scale = 1 };
        document.AddElement(sheet);
        var n = 1;
        while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + n)) n++;
        sheet.SheetNumber = "A" + n;
        sheet.Name = "Unnamed";
        if (block != null)
        {
            var instance = new FamilyInstance { OwnerViewId = sheet.Id, Location = new LocationPoint(XYZ.Zero) };
            instance.SetTypeId(block.Id);
            instance.Extent = block.Extent;
            document.AddElement(instance, BuiltInCategory.OST_TitleBlocks);
            instance.Name = block.Name;
        }
        sheet.AddExportParameters();
        return sheet;
    }
}

public partial class Viewport : Element
{
    private XYZ _center;

    internal Viewport() { }

    public ElementId ViewId { get; private set; }

    public ElementId SheetId => OwnerViewId;

    private View View => Document.GetElement(ViewId) as View;

    /// <summary>False for a sheet, a template or a view already placed on a sheet.</summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet
        && document.GetElement(viewId) is View { IsTemplate: false } view and not ViewSheet
        && !document.Elements.OfType<Viewport>().Any(v => v.ViewId == view.Id);

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
        var viewport = new Viewport { ViewId = viewId, OwnerViewId = viewSheetId, _center = point };
        var type = document.Elements.OfType<ElementType>().FirstOrDefault(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports);
        if (type != null) viewport.SetTypeId(type.Id);
        return document.AddElement(viewport, BuiltInCategory.OST_Viewports);
    }

    public ICollection<ElementId> GetValidTypes() =>
        Document.Elements.OfType<ElementType>().Where(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports)
            .Select(t => t.Id).ToList();

    public XYZ GetBoxCenter() => _center;

    public void SetBoxCenter(XYZ newCenterPoint) => Change(_center, newCenterPoint, v => _center = v);

    /// <summary>The crop box on the sheet around the box centre.</summary>
    public Outline GetBoxOutline()
    {
        var (w, h) = SizeOnSheet();
        return new Outline(new XYZ(_center.X - w / 2, _center.Y - h / 2, 0), new XYZ(_center.X + w / 2, _center.Y + h / 2, 0));
    }

    /// <summary>View coordinates (feet of model) → sheet: scaled down, the crop centre at the box centre.</summary>
    public Transform GetProjectionToSheetTransform()
    {
        var view = View;
        var crop = view.CropBox;
        var k = 1.0 / Math.Max(1, view.Scale);
        var cropCenter = (crop.Min + crop.Max) / 2;
        var t = Transform.Identity;
        t.BasisX = new XYZ(k, 0, 0);
        t.BasisY = new XYZ(0, k, 0);
        t.BasisZ = new XYZ(0, 0, k);
        t.Origin = new XYZ(_center.X - cropCenter.X * k, _center.Y - cropCenter.Y * k, 0);
        return t;
    }

    internal override bool DependsOn(Element element) => element.Id == ViewId || element.Id == OwnerViewId;

    private (double W, double H) SizeOnSheet()
    {
        var view = View;
        var crop = view?.CropBox;
        if (crop == null) return (0, 0);
        var k = 1.0 / Math.Max(1, view.Scale);
        return (Math.Abs(crop.Max.X - crop.Min.X) * k, Math.Abs(crop.Max.Y - crop.Min.Y) * k);
    }
}

public partial class ScheduleSheetInstance : Element
{
    internal ScheduleSheetInstance() { }
}

public partial class TransformWithBoundary
{
    private readonly Transform _transform;

    internal TransformWithBoundary(Transform transform) => _transform = transform;

    public Transform GetModelToProjectionTransform() => new(_transform);
}
