// Stand-in for the Revit API (RevitAPI.dll): the host application as a document or a session sees it.
namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    public string VersionNumber { get; internal set; } = "2025";

    public string Username { get; internal set; } = "user";
}
