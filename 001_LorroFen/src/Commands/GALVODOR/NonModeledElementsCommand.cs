/*
 * Opens the non-modeled elements dialog modally over the Revit main window. Its view model gets
 * the active document and two services resolved from Host. Any exception is caught, and its
 * message is returned with Result.Failed.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.ViewModels.GALVODOR;
using LorroFen.Views.GALVODOR;

namespace LorroFen.Commands.GALVODOR;

[Transaction(TransactionMode.Manual)]
public class NonModeledElementsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        var doc = uiApp.ActiveUIDocument.Document;

        try
        {
            var settingsService = Host.GetService<INonModeledSettingsService>();
            var calculationService = Host.GetService<INonModeledElementsService>();
            var view = new NonModeledElementsView(new NonModeledElementsViewModel(doc, settingsService, calculationService));
            // Setting Owner to Revit's main window handle keeps the dialog above Revit; the helper
            // object itself is not kept.
            new WindowInteropHelper(view) { Owner = uiApp.MainWindowHandle };
            view.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
