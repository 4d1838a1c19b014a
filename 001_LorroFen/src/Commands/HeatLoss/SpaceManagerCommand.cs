/*
 * Opens one modeless space manager window after an "MEP" license check. A repeat run for the same
 * document only activates the open window; a run for another document closes it and builds a new
 * one. Each window gets its own RevitTaskQueue, which is disposed when the window closes or when
 * the view model constructor throws. The view model saves its settings on close. Failures are
 * logged, shown with a pointer to the log folder, and returned as Result.Failed.
 */
using System.Windows.Input;
using System.Windows.Interop;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using LorroFen.Services.HeatLoss.SpaceManager;
using LorroFen.ViewModels.SpaceManager;
using LorroFen.Views.Common;
using LorroFen.Views.SpaceManager;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.HeatLoss;

[Transaction(TransactionMode.Manual)]
public class SpaceManagerCommand : IExternalCommand
{
    private const string CommandTitle = "Менеджер пространств";

    /// <summary>Открытое окно: повторный запуск команды поднимает его, а не плодит дубликаты.</summary>
    private static SpaceManagerView? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.CheckAccess("MEP", commandData.Application.MainWindowHandle))
            return Result.Cancelled;

        // The logger is created after the license check, so a denied license is not logged.
        var log = Log.For<SpaceManagerCommand>();
        log.LogInformation("Команда «Менеджер пространств» запущена");
        try
        {
            var application = commandData.Application;
            var document = application.ActiveUIDocument.Document;

            // An open window whose DataContext is not a SpaceManagerViewModel is neither reused
            // nor closed; the field is simply pointed at the new window.
            if (_window is { IsLoaded: true } existing)
            {
                if (existing.DataContext is SpaceManagerViewModel current)
                {
                    // IsFor decides whether the open window belongs to the active document.
                    if (current.IsFor(document))
                    {
                        existing.Activate();
                        return Result.Succeeded;
                    }
                    // Close runs the old window's Closed handler, which saves its settings,
                    // disposes its queue and clears the field before the new window is built.
                    existing.Close();
                }
            }

            // One queue per window. This run owns it until the Closed handler below disposes it.
            var queue = RevitTaskQueue.Create("SpaceManagerQueue");

            // The wait cursor covers only view model construction; the finally restores it whether
            // construction succeeds or throws.
            Mouse.OverrideCursor = Cursors.Wait;
            SpaceManagerViewModel viewModel;
            try
            {
                viewModel = new SpaceManagerViewModel(application,
                    Host.GetService<ISpaceManagerService>(), queue,
                    Host.GetService<ISpaceManagerSettingsService>());
            }
            catch
            {
                // No window exists yet to dispose the queue on close, so it is disposed here
                // before the exception goes on to the outer catch.
                queue.Dispose();
                throw;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            var view = new SpaceManagerView(viewModel);
            new WindowInteropHelper(view).Owner = application.MainWindowHandle;
            view.Closed += (_, _) =>
            {
                viewModel.SaveSettings();
                queue.Dispose();
                // ReferenceEquals stops an older window that closes later from clearing the field
                // for a newer one.
                if (ReferenceEquals(_window, view)) _window = null;
                log.LogInformation("Окно «Менеджер пространств» закрыто");
            };
            // The field is set before Show, so a repeat run can find the window at once.
            _window = view;
            view.Show();
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            log.LogError(exception, "Сбой в команде «Менеджер пространств»");
            MessageDialog.Error(CommandTitle, "Не удалось выполнить команду",
                exception.Message + "\n\nПодробности записаны в журнал: %AppData%\\LorroFen\\logs");
            message = exception.Message;
            return Result.Failed;
        }
    }
}
