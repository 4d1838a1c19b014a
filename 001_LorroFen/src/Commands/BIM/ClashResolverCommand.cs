/*
 * Opens one modeless clash resolver window and reuses it while it is loaded. Because the window is
 * modeless, the view model gets a Revit ExternalEvent and its ClashResolverEventHandler, so it can
 * hand the handler an action and raise the event. The window, event and handler sit in static
 * fields for the window's lifetime and are released together in the Closed handler. Any exception
 * while building them is passed back through message with Result.Failed.
 */
using System.Windows.Interop;
using LorroFen.Services.BIM;
using LorroFen.ViewModels.BIM;
using LorroFen.Views.BIM;
using LorroFen.Views.Common;

namespace LorroFen.Commands.BIM;

[Transaction(TransactionMode.Manual)]
public class ClashResolverCommand : IExternalCommand
{
    /// <summary>
    /// All three statics are set together on a fresh open and cleared together on close.
    /// </summary>
    private static ClashResolverView?   _currentWindow;
    private static ExternalEvent?       _externalEvent;
    private static ClashResolverEventHandler? _handler;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.CheckAccess("Plus", commandData.Application.MainWindowHandle))
            return Result.Cancelled;
        try
        {
            if (_currentWindow is not null && _currentWindow.IsLoaded)
            {
                _currentWindow.Activate();
                if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
                    _currentWindow.WindowState = System.Windows.WindowState.Normal;
                return Result.Succeeded;
            }

            var uiApp = commandData.Application;
            var service = Host.GetService<IClashResolverService>();

            // Each new window gets its own handler and event pair.
            _handler       = new ClashResolverEventHandler();
            _externalEvent = ExternalEvent.Create(_handler);

            var vm = new ClashResolverViewModel(service, _externalEvent, _handler);

            _currentWindow = new ClashResolverView(vm);
            new WindowInteropHelper(_currentWindow).Owner = uiApp.MainWindowHandle;

            _currentWindow.Closed += (s, e) =>
            {
                _currentWindow = null;
                // The event is disposed on close, so a later open creates a new pair instead of
                // reusing this one.
                _externalEvent?.Dispose();
                _externalEvent = null;
                _handler = null;
            };
            _currentWindow.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The exception text goes back to Revit through message alongside Result.Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
