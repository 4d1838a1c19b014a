// Stand-in for the Revit API (RevitAPI.dll): the document's export to PDF and DWG (a plain file
// per exported file the host would write), its print manager, and the project browser's sheet
// folders.
using System.IO;

namespace Autodesk.Revit.DB;

public partial class Document
{
    /// <summary>Exports the views to PDF in an existing folder.</summary>
    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
    {
        var views = ExportedViews(folder, viewIds);
        var head = $"PDF\ncolor: {options.ColorDepth}\npaper: {options.PaperFormat}";
        if (options.Combine)
        {
            if (string.IsNullOrWhiteSpace(options.FileName)) throw new Exceptions.ArgumentException("A combined export needs a file name.");
            WritePlainFile(Path.Combine(folder, options.FileName + ".pdf"), head, views);
        }
        else
        {
            foreach (var view in views) WritePlainFile(Path.Combine(folder, ViewFileName(view) + ".pdf"), head, [view]);
        }
        return true;
    }

    /// <summary>Exports the views to DWG in an existing folder: one view gives "name.dwg", several give "name-number - name.dwg".</summary>
    public bool Export(string folder, string name, ICollection<ElementId> viewIds, DWGExportOptions options)
    {
        var views = ExportedViews(folder, viewIds.ToList());
        var head = $"DWG\nsetup: {options?.SetupName}";
        if (views.Count == 1 || options?.MergedViews == true && views.Count > 0)
            WritePlainFile(Path.Combine(folder, name + ".dwg"), head, views);
        else
            foreach (var view in views) WritePlainFile(Path.Combine(folder, name + "-" + ViewFileName(view) + ".dwg"), head, [view]);
        return true;
    }

    public PrintManager PrintManager => _printManager ??= new PrintManager(this);

    private PrintManager _printManager;

    /// <summary>Folders of the project browser's sheet organisation: names of sheet parameters, outermost first.</summary>
    internal List<string> SheetBrowserFolders { get; } = new();

    private List<View> ExportedViews(string folder, IList<ElementId> viewIds)
    {
        if (!Directory.Exists(folder)) throw new Exceptions.ArgumentException("The folder does not exist.");
        if (viewIds == null || viewIds.Count == 0) throw new Exceptions.ArgumentException("No views to export.");
        return viewIds.Select(id => GetElement(id) as View ?? throw new Exceptions.ArgumentException("The id is not a view of the document.")).ToList();
    }

    internal static string ViewFileName(View view) =>
        view is ViewSheet sheet ? sheet.SheetNumber + " - " + sheet.Name : view.Name;

    internal static void WritePlainFile(string path, string head, IEnumerable<View> views) =>
        File.WriteAllText(path, head + "\n" + string.Join("\n", views.Select(v => "view: " + ViewFileName(v))) + "\n");
}
