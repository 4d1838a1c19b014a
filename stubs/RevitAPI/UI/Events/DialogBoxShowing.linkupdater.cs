// Stand-in for the Revit API (RevitAPIUI.dll): the event the host raises before it shows one of its
// own dialogs, so that an add-in may answer it instead of the user. The stand-in host raises it for
// its task dialogs.
namespace Autodesk.Revit.UI.Events
{
    public partial class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) => DialogId = dialogId;

        public string DialogId { get; }

        /// <summary>The answer given instead of the user's (0: none, the dialog shows).</summary>
        internal int Result { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            Result = resultCode;
            return true;
        }
    }

    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) => Message = message;

        public string Message { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public event EventHandler<Events.DialogBoxShowingEventArgs> DialogBoxShowing;

        /// <summary>Asks the subscribed handlers for an answer to a dialog; 0 when none gave one.</summary>
        internal static int RaiseDialogBoxShowing(Events.DialogBoxShowingEventArgs args)
        {
            _session?.DialogBoxShowing?.Invoke(_session, args);
            return args.Result;
        }
    }
}
