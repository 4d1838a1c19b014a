/*
 * Opens the radial menu settings dialog modally. Its view model receives the config,
 * usage-statistics and command-discovery services, plus the command groups found for the running
 * Revit application.
 */
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using LorroFen.Services.Common;
using LorroFen.ViewModels.RadialMenu;
using LorroFen.Views.RadialMenu;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands;

[Transaction(TransactionMode.Manual)]
public class RadialMenuSettingsCommand : ExternalCommand
{
    public override void Execute()
    {
        var configService = Host.GetService<IRadialMenuConfigService>();
        var discoveryService = Host.GetService<ICommandDiscoveryService>();
        var usageService = Host.GetService<ICommandUsageStatsService>();

        var groups = discoveryService.GetAvailableCommands(Application);
        var viewModel = new RadialMenuSettingsViewModel(configService, groups, usageService, discoveryService);
        var window = new RadialMenuSettingsView { DataContext = viewModel };
        window.ShowDialog();
    }
}
