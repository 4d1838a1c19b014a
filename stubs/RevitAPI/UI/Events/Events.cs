// Stand-in for the Revit API (RevitAPIUI.dll): event arguments the host passes to an add-in's handlers.
namespace Autodesk.Revit.UI.Events;

public partial class IdlingEventArgs : EventArgs
{
}
