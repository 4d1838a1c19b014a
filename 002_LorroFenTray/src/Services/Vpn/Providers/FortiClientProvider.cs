using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn.Helpers;

namespace LorroFen.Tray.Services.Vpn.Providers
{
    public class FortiClientProvider : IVpnProvider
    {
        /// <summary>
        /// One entry per FortiClient SSL-VPN profile (kept in the registry). FortiSSLVPNclient dials a
        /// profile and hangs up; a connected tunnel shows as the Fortinet adapter being up.
        /// </summary>
        public VpnType ProviderType => VpnType.FortiClient;

        private readonly string _clientPath = @"C:\Program Files\Fortinet\FortiClient\FortiSSLVPNclient.exe";
        private const string TunnelsKey = @"SOFTWARE\Fortinet\FortiClient\Sslvpn\Tunnels";

        public async Task<IEnumerable<VpnConnection>> GetConnectionsAsync()
        {
            var list = new List<VpnConnection>();
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TunnelsKey, false);
                foreach (var name in key?.GetSubKeyNames() ?? System.Array.Empty<string>())
                    list.Add(new VpnConnection { Name = name, Type = ProviderType });
            }
            catch { }
            return await Task.FromResult(list);
        }

        public async Task<bool> GetStatusAsync(VpnConnection connection)
        {
            // Only one FortiClient tunnel is up at a time, so the adapter's state is the profile's.
            try
            {
                var up = NetworkInterface.GetAllNetworkInterfaces().Any(i =>
                    i.Description.Contains("Fortinet") && i.OperationalStatus == OperationalStatus.Up);
                return await Task.FromResult(up);
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> ConnectAsync(VpnConnection connection)
        {
            await CommandRunner.RunAsync(_clientPath, $"connect -s \"{connection.Name}\" -i -q");
            return await GetStatusAsync(connection);
        }

        public async Task<bool> DisconnectAsync(VpnConnection connection)
        {
            await CommandRunner.RunAsync(_clientPath, "disconnect");
            return !await GetStatusAsync(connection);
        }
    }
}
