using System.Collections.Generic;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;

namespace LorroFen.Tray.Services.Vpn
{
    /// <summary>
    /// Drives one VPN client. VpnManager queries every provider for its connections and hands each
    /// connection back to the provider of its type.
    /// </summary>
    public interface IVpnProvider
    {
        VpnType ProviderType { get; }
        Task<IEnumerable<VpnConnection>> GetConnectionsAsync();
        Task<bool> GetStatusAsync(VpnConnection connection);
        Task<bool> ConnectAsync(VpnConnection connection);
        Task<bool> DisconnectAsync(VpnConnection connection);
    }
}
