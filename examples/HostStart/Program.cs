// What the host does with the add-in, and no more: it hands a controlled application to
// LorroFen.Application.OnStartup, shows the ribbon the add-in made, and calls OnShutdown.
using Autodesk.Revit.UI;

var host = new UIControlledApplication();
var addin = new LorroFen.Application();

try
{
    addin.OnStartup(host);
    Console.WriteLine("OnStartup: done");
}
catch (Exception ex)
{
    // On a machine without the Windows desktop runtime the start stops at its first WPF or Win32 call.
    Console.WriteLine($"OnStartup stopped: {ex.GetType().Name}: {ex.Message}");
    Console.WriteLine("  " + ex.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("LorroFen."))?.Trim());
}

foreach (var tab in host.Tabs)
{
    Console.WriteLine($"Tab «{tab}»");
    foreach (var panel in host.GetRibbonPanels(tab))
    {
        Console.WriteLine($"  Panel «{panel.Name}»");
        foreach (var item in panel.GetItems().OfType<PushButton>())
            Console.WriteLine($"    {item.ItemText?.Replace('\n', ' ')} → {item.ClassName}");
    }
}

try
{
    addin.OnShutdown(host);
    Console.WriteLine("OnShutdown: done");
}
catch (Exception ex)
{
    Console.WriteLine($"OnShutdown stopped: {ex.GetType().Name}: {ex.Message}");
}
