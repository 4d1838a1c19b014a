/*
 * Opens the older heat loss window modelessly after a Plus license check. A missing document or a
 * family document is refused through the message text. An external event is created around a new
 * handler and passed, together with the document, to the view model taken from the host container.
 * The event is disposed when the window closes.
 */
using System.Windows.Interop;
using LorroFen.Core.HeatLoss;
using LorroFen.ViewModels.HeatLoss;
using LorroFen.Views.HeatLoss;

namespace LorroFen.Commands.HeatLoss;

/// <summary>
/// «Расчёт теплопотерь» (старый модуль): немодальное окно; расчёт и запись идут через
/// внешнее событие с очередью действий.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class HeatLossCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.CheckAccess("Plus", commandData.Application.MainWindowHandle))
            return Result.Cancelled;

        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            message = "Откройте модель проекта";
            return Result.Cancelled;
        }

        var handler = new HeatLossEventHandler();
        var externalEvent = ExternalEvent.Create(handler);
        var viewModel = Host.GetService<HeatLossViewModel>();
        viewModel.Initialize(document, handler, externalEvent);
        var view = new HeatLossView(viewModel);
        new WindowInteropHelper(view).Owner = commandData.Application.MainWindowHandle;
        view.Closed += (_, _) => externalEvent.Dispose();
        view.Show();
        return Result.Succeeded;
    }
}
