// Stand-in for the Revit API (RevitAPI.dll): sheets and their title blocks, the sheet sets of the
// print settings, and the project browser's sheet folders. A sheet's number, name and current
// revision are its parameters; a title block placed on a sheet takes its size from its type.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class ViewSheet : View
{
    private Parameter _number;
    private Parameter _name;

    internal ViewSheet() { ViewType = ViewType.DrawingSheet; }

    public string SheetNumber
    {
        get => _number.AsString();
        set => _number.Set(value);
    }

    public override string Name
    {
        get => _name?.AsString() ?? string.Empty;
        set => _name.Set(value);
    }

    public bool IsPlaceholder { get; internal set; }

    /// <summary>Makes a sheet with the next free number and, unless the id is invalid, a title block of the given type on it.</summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        FamilySymbol titleBlock = null;
        if (titleBlockTypeId != ElementId.InvalidElementId
            && (titleBlock = document.GetElement(titleBlockTypeId) as FamilySymbol)?.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
            throw new Exceptions.ArgumentException("The id is not a title block type of the document.");

        var sheet = document.AddElement(new ViewSheet(), BuiltInCategory.OST_Sheets);
        var n = 1;
        while (document.Elements.OfType<ViewSheet>().Any(s => s != sheet && s.SheetNumber == n.ToString())) n++;
        sheet._number = sheet.AddParameter("Номер листа", StorageType.String, n.ToString(), builtIn: BuiltInParameter.SHEET_NUMBER);
        sheet._name = sheet.AddParameter("Имя листа", StorageType.String, "Без имени", builtIn: BuiltInParameter.SHEET_NAME);
        sheet.AddParameter("Текущая редакция", StorageType.String, string.Empty, true, BuiltInParameter.SHEET_CURRENT_REVISION);

        if (titleBlock != null)
        {
            var instance = new FamilyInstance { OwnerViewId = sheet.Id };
            instance.SetTypeId(titleBlock.Id);
            instance.Location = new LocationPoint(XYZ.Zero);
            document.AddElement(instance, BuiltInCategory.OST_TitleBlocks);
            instance.Name = titleBlock.Name;
            foreach (var size in new[] { (BuiltInParameter.SHEET_WIDTH, "Ширина листа"), (BuiltInParameter.SHEET_HEIGHT, "Высота листа") })
                instance.AddParameter(size.Item2, StorageType.Double, null, true, size.Item1).Computed =
                    () => titleBlock.get_Parameter(size.Item1)?.AsDouble() ?? 0.0;
        }
        return sheet;
    }
}

/// <summary>A set of views: what a sheet set holds.</summary>
public class ViewSet : IEnumerable
{
    private readonly List<View> _views = new();

    public int Size => _views.Count;

    public bool IsEmpty => _views.Count == 0;

    public bool Insert(View view)
    {
        if (_views.Contains(view)) return false;
        _views.Add(view);
        return true;
    }

    public bool Contains(View view) => _views.Contains(view);

    public IEnumerator GetEnumerator() => _views.GetEnumerator();
}

/// <summary>A named sheet set of the print settings, as the print dialog saves it.</summary>
public partial class ViewSheetSet : Element
{
    internal ViewSheetSet() { }

    public ViewSet Views { get; internal set; } = new();

    /// <summary>Makes a saved sheet set, as the print dialog of the host would.</summary>
    internal static ViewSheetSet Make(Document document, string name, IEnumerable<View> views)
    {
        var set = document.AddElement(new ViewSheetSet());
        set.Name = name;
        foreach (var view in views) set.Views.Insert(view);
        return set;
    }
}

/// <summary>The project browser's organisation of sheets: folders by sheet parameters.</summary>
public class BrowserOrganization
{
    private readonly Document _document;

    private BrowserOrganization(Document document) => _document = document;

    public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document document) => new(document);

    /// <summary>The folders above the element, outermost first; a folder of an empty value shows as "???", as the browser does.</summary>
    public IList<FolderItemInfo> GetFolderItems(ElementId elementId)
    {
        var element = _document.GetElement(elementId);
        var items = new List<FolderItemInfo>();
        if (element is not ViewSheet) return items;
        foreach (var name in _document.SheetBrowserFolders)
        {
            var parameter = element.LookupParameter(name);
            if (parameter == null) continue;
            var value = parameter.AsValueString();
            items.Add(new FolderItemInfo(new ElementId(name.GetHashCode()), string.IsNullOrEmpty(value) ? "???" : value));
        }
        return items;
    }
}

public class FolderItemInfo
{
    internal FolderItemInfo(ElementId elementId, string name)
    {
        ElementId = elementId;
        Name = name;
    }

    /// <summary>The parameter the folder groups by.</summary>
    public ElementId ElementId { get; }

    public string Name { get; }
}
