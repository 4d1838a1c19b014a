using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Tray.Models.Vpn
{
    /// <summary>
    /// A VPN connection as a provider lists it. The state flags are set from code after the tray menu
    /// and the VPN manager window have bound them, so they raise change notifications.
    /// </summary>
    public partial class VpnConnection : ObservableObject
    {
        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private VpnType _type;
        [ObservableProperty] private bool _isConnected;
        [ObservableProperty] private bool _isConnecting;
        [ObservableProperty] private bool _isDisconnecting;
    }
}
