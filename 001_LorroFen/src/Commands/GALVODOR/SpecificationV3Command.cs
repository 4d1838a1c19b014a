using System;
using System.Windows.Input;
using System.Windows.Interop;
using LorroFen.Core.Specification;
using LorroFen.Services;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using LorroFen.Services.GALVODOR;
using LorroFen.ViewModels.GALVODOR.Specification3;
using LorroFen.Views.Common;
using LorroFen.Views.GALVODOR.Specification3;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.GALVODOR;

/// <summary>«Наименование и количество»: трубы, воздуховоды, фитинги, изоляция (профиль Mep).</summary>
[Transaction(TransactionMode.Manual)]
public class SpecificationV3Command : IExternalCommand
{
    private static SpecificationWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => SpecificationLauncher.Open(commandData.Application, SpecProfile.Mep, () => _window, w => _window = w);
}

/// <summary>«Лотки и короба»: тот же инструмент для лотков, коробов и их фитингов (профиль Electrical).</summary>
[Transaction(TransactionMode.Manual)]
public class SpecificationTraysCommand : IExternalCommand
{
    // Own slot: the pipe and the tray windows can be open side by side.
    private static SpecificationWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => SpecificationLauncher.Open(commandData.Application, SpecProfile.Electrical, () => _window, w => _window = w);
}

/// <summary>Открывает немодальное окно v3: одно на документ и профиль, работа с моделью — через очередь.</summary>
internal static class SpecificationLauncher
{
    private const string CommandTitle = "Наименование и количество";

    public static Result Open(UIApplication application, SpecProfile profile,
        Func<SpecificationWindow?> current, Action<SpecificationWindow?> keep)
    {
        if (!LicenseGuard.CheckAccess(LicenseModules.Specifications, application.MainWindowHandle))
            return Result.Cancelled;

        var log = Log.For<SpecificationV3Command>();
        try
        {
            var document = application.ActiveUIDocument?.Document;
            if (document == null || document.IsFamilyDocument)
            {
                MessageDialog.Info(CommandTitle, "Откройте проект", "Команда работает в проекте, не в семействе.");
                return Result.Cancelled;
            }

            if (current() is { IsLoaded: true } existing)
            {
                if (existing.ViewModel.IsFor(document))
                {
                    existing.Activate();
                    return Result.Succeeded;
                }
                existing.Close();
            }

            var queue = RevitTaskQueue.Create(profile == SpecProfile.Electrical ? "SpecTraysQueue" : "SpecQueue");
            SpecificationViewModel viewModel;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                viewModel = new SpecificationViewModel(application, profile, queue,
                    Host.GetService<INonModeledSettingsService>(), Host.GetService<INonModeledElementsService>());
            }
            catch
            {
                queue.Dispose();
                throw;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            var view = new SpecificationWindow(viewModel);
            new WindowInteropHelper(view).Owner = application.MainWindowHandle;
            view.Closed += (_, _) =>
            {
                // The settings are written to the model, so the save runs in API context.
                queue.Close(_ => viewModel.SaveIfDirty());
                if (ReferenceEquals(current(), view)) keep(null);
            };
            keep(view);
            // Modeless: the view model awaits its queue, and an external event never runs while a
            // modal dialog of the command is open.
            view.Show();

            if (viewModel.MigrationNote != null)
                MessageDialog.Info(CommandTitle, "Настройки перенесены из прошлой версии", viewModel.MigrationNote);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Ошибка команды «Наименование и количество»");
            MessageDialog.Error(CommandTitle, "Не удалось открыть окно", ex.Message);
            return Result.Failed;
        }
    }
}
