namespace LorroFen.Tray.Models.Vpn
{
    /// <summary>
    /// The VPN client a connection belongs to; VpnManager picks the provider whose ProviderType matches.
    /// </summary>
    public enum VpnType
    {
        Windows,
        WireGuard,
        NetBird,
        FortiClient,
        AmneziaVPN
    }
}
