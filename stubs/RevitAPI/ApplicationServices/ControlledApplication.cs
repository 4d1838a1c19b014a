// Stand-in for the Revit API (RevitAPI.dll): the host application at start-up, as the add-in reads it.
namespace Autodesk.Revit.ApplicationServices;

public partial class ControlledApplication
{
    public string VersionNumber { get; internal set; } = "2025";

    public string VersionBuild { get; internal set; } = "25.0.0.0";
}
