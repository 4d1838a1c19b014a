/*
 * Collects the project's piping and duct system types through the calculation service. It then
 * opens a modal dialog that switches their calculations on or off in batch. The command itself
 * only checks access, the document kind and for an empty list; the view model, which receives the
 * document and the service, handles the rest.
 */
using Autodesk.Revit.Attributes;
using LorroFen.Services.MEP;
using LorroFen.ViewModels.MEP;
using LorroFen.Views.Common;
using LorroFen.Views.MEP;
using System.Windows.Interop;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Пакетное включение и отключение расчётов у типов трубопроводных
/// и воздуховодных систем проекта.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SystemCalculationCommand : ExternalCommand
{
    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess("MEP", Application.MainWindowHandle)) return;

        var doc = Application.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            MessageDialog.Info("Вкл/выкл расчёты", "Откройте проект",
                "Расчёты задаются у типов систем в модели проекта.");
            return;
        }

        var service = Host.GetService<ISystemCalculationService>();
        var types = service.Collect(doc);
        // With no system types found the dialog is never opened.
        if (types.Count == 0)
        {
            MessageDialog.Info("Вкл/выкл расчёты",
                "В проекте не найдено типов трубопроводных или воздуховодных систем.");
            return;
        }

        var vm = new SystemCalculationViewModel(doc, service, types);
        var window = new SystemCalculationView(vm);
        new WindowInteropHelper(window) { Owner = Application.MainWindowHandle };
        // The dialog result is not used here.
        window.ShowDialog();
    }
}
