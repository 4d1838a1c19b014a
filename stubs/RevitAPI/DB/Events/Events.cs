// Stand-in for the Revit API (RevitAPI.dll): event arguments of the host's application events.
namespace Autodesk.Revit.DB.Events;

public partial class ApplicationInitializedEventArgs : EventArgs
{
}
