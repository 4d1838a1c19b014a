/*
 * Opens the system name dialog for the current selection and active view of a project document. It
 * then writes or clears system names on the elements the view model reports in scope. Settings are
 * saved through the view model first; a failed save only warns, and the run still proceeds. The
 * service's report is shown in a results window.
 */
using Autodesk.Revit.Attributes;
using LorroFen.Services.MEP;
using LorroFen.ViewModels.GALVODOR.Grouping;
using LorroFen.ViewModels.MEP;
using LorroFen.Views.Common;
using LorroFen.Views.GALVODOR.Grouping;
using LorroFen.Views.MEP;
using System.Windows.Interop;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Записывает элементам MEP имя системы или очищает его.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SetSystemNameCommand : ExternalCommand
{
    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess("MEP", Application.MainWindowHandle)) return;

        var uiDoc = Application.ActiveUIDocument;
        var doc = uiDoc?.Document;
        // The command stops when there is no open document or a family document is open, because
        // names are written only in project models.
        if (uiDoc is null || doc is null || doc.IsFamilyDocument)
        {
            MessageDialog.Info("Имя системы", "Откройте проект",
                "Имя системы записывается в модели проекта.");
            return;
        }

        var service = Host.GetService<ISetSystemNameService>();
        var settingsService = Host.GetService<ISetSystemNameSettingsService>();

        var vm = new SetSystemNameViewModel(doc, uiDoc.Selection.GetElementIds(),
            doc.ActiveView?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId,
            service, settingsService);

        var window = new SetSystemNameView(vm);
        new WindowInteropHelper(window) { Owner = Application.MainWindowHandle };
        if (window.ShowDialog() != true) return;

        var settings = vm.ToSettings();

        // A non-null return is the save error text; the command warns and still runs.
        var saveError = vm.SaveSettings(settings);
        if (saveError is not null)
            MessageDialog.Warning("Имя системы", "Настройки не сохранены в проекте", saveError);

        var scope = vm.ScopeElements;
        var report = vm.IsClearMode
            ? service.Clear(doc, settings, scope)
            : service.Execute(doc, settings, scope);

        var results = new ProcessingResultsWindow(
            new ProcessingResultsViewModel(report, Application, "[LorroFen] — Имя системы: результат"));
        new WindowInteropHelper(results) { Owner = Application.MainWindowHandle };
        // Show is used rather than ShowDialog, so the results window stays open without blocking
        // Revit.
        results.Show();
    }
}
