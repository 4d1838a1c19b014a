// Stand-in for the Revit API (RevitAPIUI.dll): the event a session raises when a document's active
// view changes. Nothing switches views here, so it is not raised.
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    public event EventHandler<ViewActivatedEventArgs> ViewActivated;
}
