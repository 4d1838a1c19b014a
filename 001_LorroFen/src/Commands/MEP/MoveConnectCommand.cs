/*
 * Joins two picked MEP elements by translation only. The moving element's closest free connector
 * is placed on the target's and the two are connected. Orientation never changes, so the
 * connectors must already face each other. Picking repeats when the saved Repeat setting is on.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Services.MEP;
using LorroFen.Views.Common;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Присоединяет к элементу другой элемент без поворота.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MoveConnectCommand : IExternalCommand
{
    private const string Title = "Соединить";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.CheckAccess("MEP", commandData.Application.MainWindowHandle))
            return Result.Cancelled;

        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc.Document;
        var settings = NetworkToolsSettingsService.Load();

        return NetworkPick.Loop(Title, settings.Repeat, () =>
        {
            var (target, moving) = NetworkPick.PickPair(uiDoc, settings.PickTargetFirst,
                "Выберите элемент, к которому присоединить (останется на месте)",
                "Выберите элемент, который присоединить");

            // Without rotation the connectors must already face each other, which is why
            // align is false here and the hint points to the align command.
            var connectors = MepHelper.ClosestConnectorPair(target, moving, align: false)
                             ?? throw new NetworkStepException(
                                 "Не найдены подходящие свободные коннекторы",
                                 "Коннекторы должны смотреть навстречу друг другу. " +
                                 "Если элементы под углом — «Соединить и выровнять».");

            using (var transaction = new Transaction(doc, "LorroFen: Соединить"))
            {
                transaction.Start();
                // The offset is target origin minus moving origin. For example, (10,0,0) − (7,2,0)
                // = (3,−2,0), which puts the moving connector on the target's.
                ElementTransformUtils.MoveElement(doc, moving.Id, connectors[0].Origin - connectors[1].Origin);
                // Connecting inside the same transaction as the move keeps both steps in one undo
                // step.
                connectors[1].ConnectTo(connectors[0]);
                transaction.Commit();
            }
        });
    }
}
