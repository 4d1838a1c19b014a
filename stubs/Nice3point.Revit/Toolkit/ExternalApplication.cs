// Stand-in for the Nice3point.Revit.Toolkit package (not served by the registry): the add-in's
// application base class. It keeps the host's UIControlledApplication and runs OnStartup/OnShutdown.
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Toolkit.External;

public abstract class ExternalApplication : IExternalApplication
{
    public UIControlledApplication Application { get; private set; }

    public abstract void OnStartup();

    public virtual void OnShutdown() { }

    public Result OnStartup(UIControlledApplication application)
    {
        Application = application;
        OnStartup();
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        OnShutdown();
        return Result.Succeeded;
    }
}
