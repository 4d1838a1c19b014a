/*
 * Checks access to "Specifications", then shows the settings window modally. Only when that dialog
 * returns true does it build the config, save it to the active document and run the service.
 * Saving is project-specific or not, as the view model chooses. The per-element results then open
 * in a modeless window owned by Revit's main window.
 */
using Autodesk.Revit.Attributes;
using LorroFen.Services.GALVODOR.Specification2;
using LorroFen.ViewModels.GALVODOR.Grouping;
using LorroFen.ViewModels.GALVODOR.Specification2;
using LorroFen.Views.GALVODOR.Grouping;
using LorroFen.Views.GALVODOR.Specification2;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.GALVODOR;

[Transaction(TransactionMode.Manual)]
public class Specification2Command : ExternalCommand
{
    public override void Execute()
    {
        // When access is denied, the command returns before any service or window is created.
        if (!LicenseGuard.CheckAccess("Specifications", Application.MainWindowHandle)) return;

        var service = Host.GetService<ISpecification2Service>();
        var viewModel = new Specification2ViewModel(service, Application);
        var window = new Specification2Window(viewModel);
        new System.Windows.Interop.WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        // Cancel or close gives false or null, so nothing is saved or processed.
        if (window.ShowDialog() != true) return;

        var config = viewModel.BuildConfig();
        // The config is saved before Execute runs, so it is stored even if processing then throws.
        service.SaveConfig(Application.ActiveUIDocument.Document, config, viewModel.IsProjectSpecific);
        var doc    = Application.ActiveUIDocument.Document;
        var results = service.Execute(doc, config);

        var resultsVm = new ProcessingResultsViewModel(results, Application, "[LorroFen] — Наименование и количество v2: результаты");
        var resultsWindow = new ProcessingResultsWindow(resultsVm);
        new System.Windows.Interop.WindowInteropHelper(resultsWindow).Owner = Application.MainWindowHandle;
        // Show rather than ShowDialog lets the command return while the results window stays open.
        resultsWindow.Show();
    }
}
