// Stand-in for the Revit API (RevitAPIUI.dll): the arguments of the event raised when a view
// becomes the active one.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

public partial class ViewActivatedEventArgs : EventArgs
{
    public Document Document { get; internal set; }
}
