// Replacement for the Nice3point.Revit.Extensions package (not served by the registry): the ribbon
// extensions the add-in calls, written from its callers, through the host's ribbon calls.
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Extensions.UI;

public static class RibbonExtensions
{
    /// <summary>The panel of the tab (the tab is made when missing); an existing panel is reused.</summary>
    public static RibbonPanel CreatePanel(this UIControlledApplication application, string panelName, string tabName)
    {
        if (!application.Tabs.Contains(tabName)) application.CreateRibbonTab(tabName);
        return application.GetRibbonPanels(tabName).FirstOrDefault(p => p.Name == panelName)
               ?? application.CreateRibbonPanel(tabName, panelName);
    }

    /// <summary>A button that runs the command class <typeparamref name="TCommand"/>.</summary>
    public static PushButton AddPushButton<TCommand>(this RibbonPanel panel, string buttonText) where TCommand : IExternalCommand, new()
    {
        var type = typeof(TCommand);
        var data = new PushButtonData(type.FullName, buttonText, type.Assembly.Location, type.FullName);
        return (PushButton)panel.AddItem(data);
    }

    public static T SetToolTip<T>(this T button, string toolTip) where T : RibbonItem
    {
        button.ToolTip = toolTip;
        return button;
    }
}
