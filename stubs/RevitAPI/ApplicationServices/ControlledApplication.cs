// Stand-in for the Revit API (RevitAPI.dll): the host application at start-up, as the add-in reads it.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public partial class ControlledApplication
{
    public string VersionNumber { get; internal set; } = "2025";

    public string VersionBuild { get; internal set; } = "25.0.0.0";

    public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

    /// <summary>The host has finished starting (after every add-in's OnStartup).</summary>
    internal void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
}
