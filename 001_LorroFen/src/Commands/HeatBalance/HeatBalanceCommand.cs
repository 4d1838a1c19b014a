/*
 * After a "Plus" license check, loads the type resistance catalog and shows a modal heat balance
 * window built from the active document and that catalog. No owner window is set on it.
 */
using LorroFen.Services.HeatBalance;
using LorroFen.ViewModels.HeatBalance;
using LorroFen.Views.HeatBalance;

namespace LorroFen.Commands.HeatBalance;

[Transaction(TransactionMode.Manual)]
public class HeatBalanceCommand : ExternalCommand
{
    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess("Plus", Application.MainWindowHandle)) return;

        var catalog = TypeResistanceCatalogService.Load();
        var doc   = Application.ActiveUIDocument.Document;
        var vm    = new HeatBalanceViewModel(doc, catalog);
        var view  = new HeatBalanceView { DataContext = vm };
        view.ShowDialog();
    }
}
