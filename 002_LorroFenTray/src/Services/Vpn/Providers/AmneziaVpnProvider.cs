/*
 * Exposes AmneziaVPN to the VPN manager in two forms: the desktop client and the AmneziaWG tunnel
 * configurations found on disk. The client appears as one fixed entry when its executable is
 * installed, and each tunnel configuration appears as its own entry. Every operation branches on
 * the entry's name: the fixed "Amnezia (UI)" name means the client process, and any other name
 * means a tunnel of that name. The client is started and stopped as a process, while tunnels are
 * installed, queried and removed through the AmneziaWG command line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn.Helpers;

namespace LorroFen.Tray.Services.Vpn.Providers
{
    public class AmneziaVpnProvider : IVpnProvider
    {
        public VpnType ProviderType => VpnType.AmneziaVPN;

        private readonly string _amneziaPath = @"C:\Program Files\AmneziaVPN\AmneziaVPN.exe";
        private readonly string _amneziaWgPath = @"C:\Program Files\AmneziaWG\amneziawg.exe";

        public async Task<IEnumerable<VpnConnection>> GetConnectionsAsync()
        {
            var list = new List<VpnConnection>();

            // 1. Main UI Executable
            if (System.IO.File.Exists(_amneziaPath))
            {
                list.Add(new VpnConnection { Name = "Amnezia (UI)", Type = ProviderType });
            }

            // 2. AmneziaWG Configurations
            var configDir = @"C:\Program Files\AmneziaWG\Data\Configurations";
            if (System.IO.Directory.Exists(configDir))
            {
                // Errors while listing the folder are swallowed, keeping only the entries already
                // added.
                try
                {
                    var confFiles = System.IO.Directory.GetFiles(configDir, "*.conf.dpapi");
                    foreach (var file in confFiles)
                    {
                        // Removes the ".conf.dpapi" suffix, so "office.conf.dpapi" becomes the
                        // entry "office".
                        var name = System.IO.Path.GetFileName(file).Replace(".conf.dpapi", "");
                        if (!string.IsNullOrEmpty(name))
                        {
                            list.Add(new VpnConnection { Name = name, Type = ProviderType });
                        }
                    }
                }
                catch { }
            }

            // The work above runs synchronously, and the list is only wrapped in a completed task.
            return await Task.FromResult(list);
        }

        public async Task<bool> GetStatusAsync(VpnConnection connection)
        {
            if (connection.Name == "Amnezia (UI)")
            {
                var procs = System.Diagnostics.Process.GetProcessesByName("AmneziaVPN");
                // The client counts as connected when at least one process named AmneziaVPN is
                // running.
                return await Task.FromResult(procs.Length > 0);
            }
            else
            {
                var result = await CommandRunner.RunAsync("amneziawg", $"show \"{connection.Name}\"");
                // The tunnel counts as connected only when the show output is non-blank and
                // contains the tunnel name.
                return !string.IsNullOrWhiteSpace(result) && result.Contains(connection.Name);
            }
        }

        public async Task<bool> ConnectAsync(VpnConnection connection)
        {
            if (connection.Name == "Amnezia (UI)")
            {
                // Launches the client through the shell and reports success without waiting for it
                // to connect.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_amneziaPath) { UseShellExecute = true });
                return true;
            }
            else
            {
                // Installs the tunnel service from the config path rebuilt from the entry name,
                // and returns true whatever the command outputs.
                await CommandRunner.RunAsync(_amneziaWgPath, $"/installtunnelservice \"C:\\Program Files\\AmneziaWG\\Data\\Configurations\\{connection.Name}.conf.dpapi\"");
                return true;
            }
        }

        public async Task<bool> DisconnectAsync(VpnConnection connection)
        {
            if (connection.Name == "Amnezia (UI)")
            {
                var procs = System.Diagnostics.Process.GetProcessesByName("AmneziaVPN");
                // Kills every AmneziaVPN process, ignoring any that have exited or cannot be
                // killed.
                foreach (var p in procs)
                {
                    try { p.Kill(); } catch { }
                }
                return true;
            }
            else
            {
                // The tunnel service is removed by its name, not by its config path.
                await CommandRunner.RunAsync(_amneziaWgPath, $"/uninstalltunnelservice \"{connection.Name}\"");
                return true;
            }
        }
    }
}
