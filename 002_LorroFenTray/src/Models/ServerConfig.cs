using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Tray.Models;

/// <summary>
/// One Revit Server host of a version's list: rsn.ini keeps the enabled hosts in order, rsn.xml keeps
/// label and VPN of every host. Edited in the main window's grid.
/// </summary>
public partial class ServerConfig : ObservableObject
{
    [ObservableProperty] private string _host = string.Empty;
    [ObservableProperty] private string _label = string.Empty;
    [ObservableProperty] private string _vpnName = string.Empty;
    [ObservableProperty] private bool _isEnabled;
}
