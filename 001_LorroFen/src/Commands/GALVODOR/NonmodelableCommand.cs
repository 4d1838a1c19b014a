/*
 * Opens the non-modelled items calculation window as a modal dialog after a Specifications license
 * check. Family documents are turned away with a warning. The view model receives the document
 * together with the settings and elements services from the host container.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;
using LorroFen.Views.Common;
using LorroFen.Views.GALVODOR.Nonmodelable;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.GALVODOR;

/// <summary>
/// «Расчёт немоделируемых»: каталог, расчёт по системам и применение к пустышкам. Окно модальное:
/// каталог, настройки и применение открывают свои транзакции.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class NonmodelableCommand : ExternalCommand
{
    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess("Specifications", Application.MainWindowHandle)) return;

        var doc = Application.ActiveUIDocument.Document;
        // Checked before the view model is built, so nothing is read from a family document.
        if (doc.IsFamilyDocument)
        {
            MessageDialog.Warning("Расчёт немоделируемых", "Команда работает в проекте", "Откройте проект, а не семейство.");
            return;
        }

        var viewModel = new NmWindowViewModel(doc,
            Host.GetService<INonModeledSettingsService>(),
            Host.GetService<INonModeledElementsService>());
        var window = new NmWindow(viewModel);
        new WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        window.ShowDialog();
    }
}
