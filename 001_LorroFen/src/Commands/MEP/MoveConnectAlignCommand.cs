/*
 * Moves a second picked element onto the nearest free connector of the first and turns it so the
 * two connectors face each other. It then connects them, or merges them into one curve when the
 * setting allows and MepCurveMerger accepts the pair. Each pick-and-join runs in its own
 * transaction inside NetworkPick.Loop. With repeat on, joins already committed stay in place when
 * a later pick fails or is cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Services.MEP;
using LorroFen.Views.Common;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Присоединяет к элементу другой элемент, выравнивает его по нему и опционально сливает их в один.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MoveConnectAlignCommand : IExternalCommand
{
    private const string Title = "Соединить и выровнять";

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
                "Выберите элемент, который присоединить и выровнять");

            // align is true because the moving element is rotated afterwards, so
            // connectors that do not yet face each other are still acceptable here.
            var pair = MepHelper.ClosestConnectorPair(target, moving, align: true)
                       ?? throw new NetworkStepException(
                           "Не найдены подходящие свободные коннекторы",
                           "Убедитесь, что у элементов есть незадействованные коннекторы совместимого типа.");

            var targetConnector = pair[0];
            var movingConnector = pair[1];
            // The merge branch below casts both elements to MEPCurve, so it must only run when
            // CanMerge has accepted this pair.
            var merge = settings.MergeSameSize && MepCurveMerger.CanMerge(target, moving, targetConnector, movingConnector);
            // Taken before anything moves: the target stays put, so this point is both the
            // rotation pivot and the merge point.
            var joinPoint = targetConnector.Origin;

            using (var transaction = new Transaction(doc, merge
                       ? "LorroFen: Соединить в один элемент"
                       : "LorroFen: Соединить и выровнять"))
            {
                transaction.Start();

                // The offset is target origin minus moving origin, so the moving connector lands
                // exactly on the target connector.
                ElementTransformUtils.MoveElement(doc, moving.Id, targetConnector.Origin - movingConnector.Origin);

                var targetDir = targetConnector.CoordinateSystem.BasisZ;
                var movingDir = movingConnector.CoordinateSystem.BasisZ;
                // Rounding to 10 places lets nearly opposite or nearly parallel directions compare
                // exactly with -1 or 1. A value of -1 means the connectors already face each
                // other, so no rotation is needed.
                var dot = Math.Round(targetDir.DotProduct(movingDir), 10);

                if (dot != -1)
                {
                    // For parallel directions (dot 1) the cross product is zero, so the target's
                    // BasisY is used as a perpendicular axis. The angle below is then π − 0 = π,
                    // which flips the element to face the target.
                    var axis = dot == 1
                        ? targetConnector.CoordinateSystem.BasisY
                        : targetDir.CrossProduct(movingDir).Normalize();

                    var line = Line.CreateBound(joinPoint, joinPoint + 1000000 * axis);
                    // The rotation turns the element through what remains to reach 180°. For
                    // example, connectors at 90° to each other turn by π − π/2 = π/2.
                    var angle = Math.PI - targetDir.AngleTo(movingDir);
                    ElementTransformUtils.RotateElement(doc, moving.Id, line, angle);
                }

                if (merge)
                {
                    // Regenerate before merging so the merger works on the moved and rotated
                    // geometry.
                    doc.Regenerate();
                    MepCurveMerger.Merge(doc, (MEPCurve)target, (MEPCurve)moving, joinPoint);
                }
                else
                {
                    // Index 1 is the moving element's connector and index 0 the target's, as
                    // returned for (target, moving).
                    movingConnector.ConnectTo(targetConnector);
                }

                transaction.Commit();
            }
        });
    }
}
