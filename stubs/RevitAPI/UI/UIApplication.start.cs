// Stand-in for the Revit API (RevitAPIUI.dll): the host's idle event as a running session offers it.
// It is the same event UIControlledApplication.Idling offers at start-up: a handler that gets the
// session as sender can unsubscribe itself through it.
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    /// <summary>The start-up application whose idle event this session raises.</summary>
    internal UIControlledApplication Controlled { get; set; }

    public event EventHandler<IdlingEventArgs> Idling
    {
        add { if (Controlled != null) Controlled.Idling += value; }
        remove { if (Controlled != null) Controlled.Idling -= value; }
    }
}
