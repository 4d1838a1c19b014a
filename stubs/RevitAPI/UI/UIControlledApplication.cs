// Stand-in for the Revit API (RevitAPIUI.dll): the host at start-up, as an add-in's OnStartup sees it.
// Ribbon tabs and panels are recorded; idling handlers are kept and run when the host is idle.
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class UIControlledApplication
{
    private readonly List<string> _tabs = new();
    private readonly List<RibbonPanel> _panels = new();

    public UIControlledApplication() : this(new ApplicationServices.ControlledApplication()) { }

    public UIControlledApplication(ApplicationServices.ControlledApplication controlledApplication) =>
        ControlledApplication = controlledApplication;

    public ApplicationServices.ControlledApplication ControlledApplication { get; }

    /// <summary>
    /// Revit gives its main window's handle here; this stub always gives zero, so nothing can be
    /// parented to a real window.
    /// </summary>
    public IntPtr MainWindowHandle => IntPtr.Zero;

    public event EventHandler<IdlingEventArgs> Idling;

    /// <summary>The host is idle: the idling handlers run.</summary>
    internal void RaiseIdling(UIApplication application) { application.Controlled = this; Idling?.Invoke(application, new IdlingEventArgs()); }

    internal bool HasIdlingHandlers => Idling != null;

    public IReadOnlyList<string> Tabs => _tabs;

    public void CreateRibbonTab(string tabName)
    {
        if (_tabs.Contains(tabName)) throw new Exceptions.ArgumentException($"The tab '{tabName}' already exists.");
        _tabs.Add(tabName);
        (Autodesk.Windows.ComponentManager.Ribbon ??= Autodesk.Windows.ComponentManager.HostRibbon()).Tabs.Add(
            new Autodesk.Windows.RibbonTab { Id = tabName, Title = tabName });
    }

    public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (tabName != "Add-Ins" && !_tabs.Contains(tabName)) throw new Exceptions.ArgumentException($"The tab '{tabName}' does not exist.");
        if (_panels.Any(p => p.TabName == tabName && p.Name == panelName))
            throw new Exceptions.ArgumentException($"The panel '{panelName}' already exists.");
        var panel = new RibbonPanel(tabName, panelName);
        Autodesk.Windows.ComponentManager.Ribbon?.Tabs.FirstOrDefault(t => t.Id == tabName)?.Panels.Add(panel.Shown);
        _panels.Add(panel);
        return panel;
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.TabName == tabName).ToList();
}
