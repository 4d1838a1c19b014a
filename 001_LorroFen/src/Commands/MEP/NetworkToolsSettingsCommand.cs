/*
 * Shows the network tools settings dialog owned by Revit's main window. Edited values are saved
 * only when the dialog returns true; cancelling leaves the stored settings unchanged.
 */
using Autodesk.Revit.Attributes;
using LorroFen.Services.MEP;
using LorroFen.ViewModels.MEP;
using LorroFen.Views.MEP;
using System.Windows.Interop;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Настройки команд соединения и поворота фитингов.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class NetworkToolsSettingsCommand : ExternalCommand
{
    public override void Execute()
    {
        var settings = NetworkToolsSettingsService.Load();

        var vm = new NetworkToolsSettingsViewModel(settings);
        var window = new NetworkToolsSettingsWindow(vm);
        // Setting the interop owner parents the WPF window to Revit's main window.
        new WindowInteropHelper(window) { Owner = Application.MainWindowHandle };
        if (window.ShowDialog() != true) return;

        NetworkToolsSettingsService.Save(vm.ToSettings(settings));
    }
}
