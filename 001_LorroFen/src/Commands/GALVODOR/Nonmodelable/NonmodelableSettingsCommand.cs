/*
 * Opens the settings window for the placeholder family, workset and specification parameters as a
 * modal dialog. No license check runs. The view model gets the document plus the settings and
 * elements services, which it uses to read and write these settings.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;
using LorroFen.Views.GALVODOR.Nonmodelable;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.GALVODOR.Nonmodelable;

/// <summary>
/// «Настройка»: семейство-пустышка, рабочий набор и параметры спецификации. Без проверки
/// лицензии, как остальные команды панели настроек.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class NonmodelableSettingsCommand : ExternalCommand
{
    public override void Execute()
    {
        var doc = Application.ActiveUIDocument.Document;
        var viewModel = new NonmodelableSettingsViewModel(doc,
            Host.GetService<INonModeledSettingsService>(),
            Host.GetService<INonModeledElementsService>());
        var window = new SettingsWindow(viewModel);
        new WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        window.ShowDialog();
    }
}
