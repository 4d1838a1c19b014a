using System.Collections.Generic;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn.Helpers;

namespace LorroFen.Tray.Services.Vpn.Providers
{
    public class WireGuardProvider : IVpnProvider
    {
        /// <summary>
        /// One entry per WireGuard tunnel configuration; a tunnel runs as a service that wireguard.exe
        /// installs and removes, and wg shows the running ones.
        /// </summary>
        public VpnType ProviderType => VpnType.WireGuard;

        private readonly string _wireGuardPath = @"C:\Program Files\WireGuard\wireguard.exe";
        private readonly string _configDir = @"C:\Program Files\WireGuard\Data\Configurations";

        public async Task<IEnumerable<VpnConnection>> GetConnectionsAsync()
        {
            var list = new List<VpnConnection>();
            if (System.IO.Directory.Exists(_configDir))
            {
                // Any error while listing ends the scan and returns the tunnels found so far.
                try
                {
                    foreach (var file in System.IO.Directory.GetFiles(_configDir, "*.conf.dpapi"))
                    {
                        // The tunnel name is the file name with ".conf.dpapi" removed.
                        var name = System.IO.Path.GetFileName(file).Replace(".conf.dpapi", "");
                        if (!string.IsNullOrEmpty(name))
                            list.Add(new VpnConnection { Name = name, Type = ProviderType });
                    }
                }
                catch { }
            }
            return await Task.FromResult(list);
        }

        public async Task<bool> GetStatusAsync(VpnConnection connection)
        {
            var result = await CommandRunner.RunAsync("wg", $"show \"{connection.Name}\"");
            // The tunnel counts as up only if wg printed something containing its name; empty
            // output counts as down.
            return !string.IsNullOrWhiteSpace(result) && result.Contains(connection.Name);
        }

        public async Task<bool> ConnectAsync(VpnConnection connection)
        {
            var config = System.IO.Path.Combine(_configDir, connection.Name + ".conf.dpapi");
            // Installing the tunnel service takes the config file path; the result is read back
            // from wg, not from this command.
            await CommandRunner.RunAsync(_wireGuardPath, $"/installtunnelservice \"{config}\"");
            return await GetStatusAsync(connection);
        }

        public async Task<bool> DisconnectAsync(VpnConnection connection)
        {
            // Removing the service takes the tunnel name, not the config path.
            await CommandRunner.RunAsync(_wireGuardPath, $"/uninstalltunnelservice \"{connection.Name}\"");
            return !await GetStatusAsync(connection);
        }
    }
}
