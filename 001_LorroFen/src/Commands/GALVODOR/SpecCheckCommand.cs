/*
 * Opens the modeless specification check window and keeps it in a static field. Running the
 * command again on the same document brings the existing window forward. On another document the
 * old window closes and a new one is built. Each window owns a Revit task queue, which is disposed
 * when the window closes or when the view model fails to build. Any exception is logged, shown and
 * reported as Failed.
 */
using System;
using System.Windows.Input;
using System.Windows.Interop;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using LorroFen.ViewModels.SpecCheck;
using LorroFen.Views.Common;
using LorroFen.Views.SpecCheck;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.GALVODOR;

/// <summary>
/// «Проверка спецификации»: немодальное окно, одно на документ; модель читается и меняется через
/// очередь Revit (семейства открываются и загружаются вне модального окна команды).
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SpecCheckCommand : IExternalCommand
{
    private const string CommandTitle = "Проверка спецификации";

    private static SpecCheckWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var application = commandData.Application;
        if (!LicenseGuard.CheckAccess(LicenseModules.Specifications, application.MainWindowHandle))
            return Result.Cancelled;

        try
        {
            var document = application.ActiveUIDocument?.Document;
            if (document == null || document.IsFamilyDocument)
            {
                MessageDialog.Info(CommandTitle, "Откройте проект", "Команда работает в проекте, не в семействе.");
                return Result.Cancelled;
            }

            // Only a loaded window is reused or replaced; otherwise a new one is created.
            if (_window is { IsLoaded: true } existing)
            {
                if (((SpecCheckViewModel)existing.DataContext).IsFor(document))
                {
                    existing.Activate();
                    return Result.Succeeded;
                }
                existing.Close();
            }

            var queue = RevitTaskQueue.Create("SpecCheckQueue");
            SpecCheckViewModel viewModel;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                viewModel = new SpecCheckViewModel(application, queue);
            }
            catch
            {
                // The queue is disposed here only when construction fails; otherwise the window's
                // Closed handler owns it.
                queue.Dispose();
                throw;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            var view = new SpecCheckWindow(viewModel);
            new WindowInteropHelper(view).Owner = application.MainWindowHandle;
            view.Closed += (_, _) =>
            {
                queue.Dispose();
                // The identity check keeps a newer window stored when an older one finishes
                // closing.
                if (ReferenceEquals(_window, view)) _window = null;
            };
            _window = view;
            view.Show();
            // The check starts as soon as the window is shown, without the user pressing Run.
            viewModel.RunCommand.Execute(null);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.For<SpecCheckCommand>().LogError(ex, "Ошибка команды «Проверка спецификации»");
            MessageDialog.Error(CommandTitle, "Не удалось открыть окно", ex.Message);
            return Result.Failed;
        }
    }
}
