/*
 * Clears name and quantity values in the chosen categories and deletes extra items, after a
 * Specifications license check. A dialog built from SpecCleaner's counts and the size of the
 * current selection returns a request. The cleaner then runs with a per-parameter settings lookup
 * and the non-modelled settings. The result counts and any skipped entries are shown in one
 * message, while exceptions are logged and reported as Failed.
 */
using System;
using System.Linq;
using System.Windows.Interop;
using LorroFen.Core.Specification;
using LorroFen.Services;
using LorroFen.Services.Common.Logging;
using LorroFen.Services.GALVODOR.Specification3;
using LorroFen.ViewModels.GALVODOR.Specification3;
using LorroFen.Views.Common;
using LorroFen.Views.GALVODOR.Specification3;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.GALVODOR;

/// <summary>«Очистить»: наименование и количество в выбранных категориях, доп. позиции удаляются.</summary>
[Transaction(TransactionMode.Manual)]
public class SpecificationClearCommand : IExternalCommand
{
    private const string CommandTitle = "Очистить наименование и количество";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var application = commandData.Application;
        if (!LicenseGuard.CheckAccess(LicenseModules.Specifications, application.MainWindowHandle))
            return Result.Cancelled;

        try
        {
            var uidoc = application.ActiveUIDocument;
            if (uidoc?.Document == null || uidoc.Document.IsFamilyDocument)
            {
                MessageDialog.Info(CommandTitle, "Откройте проект", "Команда работает в проекте, не в семействе.");
                return Result.Cancelled;
            }

            var doc = uidoc.Document;
            var viewModel = new SpecClearViewModel(SpecCleaner.Count(doc), uidoc.Selection.GetElementIds().Count);
            var dialog = new SpecClearWindow(viewModel);
            new WindowInteropHelper(dialog).Owner = application.MainWindowHandle;
            // Closing the dialog without confirming returns Cancelled before anything in the model
            // is changed.
            if (dialog.ShowDialog() != true) return Result.Cancelled;

            SpecClearRequest request = viewModel.BuildRequest();
            var nm = Host.GetService<INonModeledSettingsService>().LoadSettings(doc);
            // The settings lookup is passed as a delegate, so SpecSettingsStore is loaded per key
            // only when the cleaner calls it.
            SpecClearResult result = SpecCleaner.Clear(uidoc, request, p => SpecSettingsStore.Load(doc, p).Settings, nm);

            // N0 prints counts with the current culture's thousands separator and no decimals.
            string text = $"Очищено: {result.Cleared:N0}. Уже пустые: {result.AlreadyEmpty:N0}. Удалено доп. позиций: {result.ExtrasDeleted:N0}.";
            // Each skipped entry becomes one bullet line of key and count, shown as the message
            // details.
            string busy = string.Join("\n", result.Busy.Skipped.Select(p => $"• {p.Key} — {p.Value:N0}"));
            MessageDialog.Info(CommandTitle, "Готово", text, busy);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.For<SpecificationClearCommand>().LogError(ex, "Ошибка очистки наименования и количества");
            MessageDialog.Error(CommandTitle, "Не удалось очистить", ex.Message);
            return Result.Failed;
        }
    }
}
