// Stand-in for the Revit API (RevitAPIUI.dll): the running host session as an add-in sees it. It
// holds what the host would hand in: the active document, the host's window handle, its ribbon, the
// commands an add-in posts.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    private static UIApplication _session;

    public UIApplication(Document activeDocument = null)
    {
        if (activeDocument != null) ActiveUIDocument = new UIDocument(activeDocument);
        Autodesk.Windows.ComponentManager.Ribbon ??= Autodesk.Windows.ComponentManager.HostRibbon();
        _session = this;
    }

    public UIDocument ActiveUIDocument { get; private set; }

    /// <summary>The host's main window: none here.</summary>
    public IntPtr MainWindowHandle => IntPtr.Zero;

    public ApplicationServices.Application Application => ActiveUIDocument?.Document.Application ?? _application;

    private readonly ApplicationServices.Application _application = new();

    /// <summary>The commands posted to the host, in order; the host runs them after the current command.</summary>
    internal List<RevitCommandId> Posted { get; } = new();

    public bool CanPostCommand(RevitCommandId commandId) => commandId != null;

    public void PostCommand(RevitCommandId commandId)
    {
        if (!CanPostCommand(commandId)) throw new Exceptions.ArgumentException("The command cannot be posted.");
        Posted.Add(commandId);
    }

    /// <summary>The session that external events run in: the last one started.</summary>
    internal static UIApplication Session => _session ??= new UIApplication();
}

public partial class RevitCommandId
{
    private RevitCommandId(string name) => Name = name;

    public string Name { get; }

    /// <summary>The id of a command by its name (an add-in button's or the host's own, as the host's ribbon
    /// shows them); null for none.</summary>
    public static RevitCommandId LookupCommandId(string name) =>
        !string.IsNullOrWhiteSpace(name) && (Autodesk.Windows.ComponentManager.Ribbon?.Tabs ?? [])
            .SelectMany(t => t.Panels).Where(p => p.Source != null)
            .SelectMany(p => Commands(p.Source.Items.Append(p.Source.DialogLauncher)))
            .Any(c => c.Id == name)
            ? new RevitCommandId(name) : null;

    /// <summary>The command items among ribbon items, with those inside list buttons and rows.</summary>
    private static IEnumerable<Autodesk.Windows.RibbonCommandItem> Commands(IEnumerable<Autodesk.Windows.RibbonItem> items) =>
        items.SelectMany(i => i switch
        {
            Autodesk.Windows.RibbonListButton list => Commands(list.Items),
            Autodesk.Windows.RibbonRowPanel row => Commands(row.Items),
            Autodesk.Windows.RibbonCommandItem command => [command],
            _ => [],
        });
}

public partial class UIDocument
{
    public UIDocument(Document document) => Document = document;

    public Document Document { get; }

    public Selection.Selection Selection { get; } = new();

    public View ActiveView
    {
        get => Document.ActiveView;
        set => Document.ActiveView = value;
    }

    /// <summary>The elements the view was last zoomed to.</summary>
    internal IReadOnlyList<ElementId> Shown { get; private set; } = [];

    public void ShowElements(ElementId elementId) => ShowElements([elementId]);

    public void ShowElements(ICollection<ElementId> elementIds)
    {
        if (elementIds.Any(id => Document.GetElement(id) == null))
            throw new Exceptions.ArgumentException("An element to show is not in the document.");
        Shown = elementIds.ToList();
    }
}
