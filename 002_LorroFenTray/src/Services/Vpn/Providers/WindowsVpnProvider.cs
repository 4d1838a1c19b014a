using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn.Helpers;

namespace LorroFen.Tray.Services.Vpn.Providers
{
    public class WindowsVpnProvider : IVpnProvider
    {
        /// <summary>
        /// The VPN connections built into Windows: they are the entries of the user's and the machine's
        /// phonebooks, and rasdial dials, lists and hangs them up.
        /// </summary>
        public VpnType ProviderType => VpnType.Windows;

        private static readonly string[] PhonebookPaths =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Network\Connections\Pbk\rasphone.pbk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Microsoft\Network\Connections\Pbk\rasphone.pbk")
        };

        public async Task<IEnumerable<VpnConnection>> GetConnectionsAsync()
        {
            var names = new List<string>();
            foreach (var path in PhonebookPaths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    // Each entry starts with its name in brackets, as in an ini file.
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var l = line.Trim();
                        if (l.Length > 2 && l.StartsWith("[") && l.EndsWith("]"))
                            names.Add(l.Substring(1, l.Length - 2));
                    }
                }
                catch { }
            }

            var list = names.Distinct()
                .Select(n => new VpnConnection { Name = n, Type = ProviderType })
                .ToList();
            return await Task.FromResult(list);
        }

        public async Task<bool> GetStatusAsync(VpnConnection connection)
        {
            // rasdial with no arguments prints the names of the connected entries, one a line.
            var result = await CommandRunner.RunAsync("rasdial", string.Empty);
            return result.Split('\n').Any(l => l.Trim() == connection.Name);
        }

        public async Task<bool> ConnectAsync(VpnConnection connection)
        {
            await CommandRunner.RunAsync("rasdial", $"\"{connection.Name}\"");
            return await GetStatusAsync(connection);
        }

        public async Task<bool> DisconnectAsync(VpnConnection connection)
        {
            await CommandRunner.RunAsync("rasdial", $"\"{connection.Name}\" /disconnect");
            return !await GetStatusAsync(connection);
        }
    }
}
