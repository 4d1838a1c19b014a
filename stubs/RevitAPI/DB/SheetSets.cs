// Stand-in for the Revit API (RevitAPI.dll): the sheet sets of the print settings (a set of views
// under a name) and the project browser's sheet folders (by sheet parameters).
using System.Collections;

namespace Autodesk.Revit.DB;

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
