/*
 * Breaks the connection between two picked MEP elements after an MEP license check, repeating the
 * pick as the saved network-tool settings direct. For each pair it walks the first element's
 * connectors and their references. It disconnects the first link whose owner is the second element
 * and commits. If no such link exists, it rolls back and reports the pair as not connected.
 */
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Services.MEP;

namespace LorroFen.Commands.MEP;

[Transaction(TransactionMode.Manual)]
public class DisconnectCommand : IExternalCommand
{
    private const string Title = "Разъединить";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.CheckAccess(LicenseModules.MEP, commandData.Application.MainWindowHandle))
        {
            return Result.Cancelled;
        }

        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        Models.MEP.NetworkToolsSettings settings = NetworkToolsSettingsService.Load();

        return NetworkPick.Loop(Title, settings.Repeat, () =>
        {
            (Element first, Element second) = NetworkPick.PickPair(
                uiDoc, true, "Выберите первый из соединённых элементов", "Выберите второй элемент");

            Connector[] connectors = MepHelper.ConnectorArray(first)
                ?? throw new NetworkStepException("У первого элемента нет коннекторов сети.");

            using var tx = new Transaction(doc, "LorroFen: Разъединить");
            tx.Start();

            bool disconnected = false;
            foreach (Connector connector in connectors)
            {
                foreach (var reference in connector.AllRefs.Cast<Connector>())
                {
                    if (reference.Owner.Id != second.Id) continue;
                    reference.DisconnectFrom(connector);
                    disconnected = true;
                    // Only one link is removed per pick. The inner break stops scanning
                    // references, and the flag stops the outer connector loop too.
                    break;
                }
                if (disconnected) break;
            }

            if (!disconnected)
            {
                tx.RollBack();
                throw new NetworkStepException("Элементы не были соединены между собой.");
            }

            tx.Commit();
        });
    }
}
