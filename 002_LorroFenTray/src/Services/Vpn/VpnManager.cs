/*
 * Gathers VPN connections from five providers into one observable list. Status, connect and
 * disconnect calls go to the provider whose type matches each connection. RefreshConnectionsAsync
 * rebuilds the list and then calls RefreshStatusesAsync, so every full refresh ends with freshly
 * queried states.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn.Providers;

namespace LorroFen.Tray.Services.Vpn
{
    public class VpnManager
    {
        /// <summary>
        /// Lookups take the first provider with a matching type, so each VpnType should appear only
        /// once in this list.
        /// </summary>
        private readonly List<IVpnProvider> _providers;
        public ObservableCollection<VpnConnection> Connections { get; } = new ObservableCollection<VpnConnection>();

        public VpnManager()
        {
            _providers = new List<IVpnProvider>
            {
                new WindowsVpnProvider(),
                new WireGuardProvider(),
                new NetBirdProvider(),
                new FortiClientProvider(),
                new AmneziaVpnProvider()
            };
        }

        public async Task RefreshConnectionsAsync()
        {
            var allConnections = new ConcurrentBag<VpnConnection>();

            // Providers are queried concurrently, hence the thread-safe bag. An exception from any
            // provider surfaces from WhenAll and leaves Connections unchanged.
            var tasks = _providers.Select(async provider =>
            {
                var conns = await provider.GetConnectionsAsync();
                foreach (var conn in conns)
                {
                    allConnections.Add(conn);
                }
            });

            await Task.WhenAll(tasks);

            // The collection is rebuilt on the UI dispatcher because bound WPF collections must
            // change on that thread. Sorting by name gives a stable order, which the bag does not
            // provide.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Connections.Clear();
                foreach (var conn in allConnections.OrderBy(c => c.Name))
                {
                    Connections.Add(conn);
                }
            });

            await RefreshStatusesAsync();
        }

        public async Task RefreshStatusesAsync()
        {
            var statusTasks = Connections.Select(async conn =>
            {
                var provider = _providers.FirstOrDefault(p => p.ProviderType == conn.Type);
                if (provider != null)
                {
                    // All connections are queried at once, and each provider's answer overwrites
                    // that connection's IsConnected.
                    conn.IsConnected = await provider.GetStatusAsync(conn);
                }
            });

            await Task.WhenAll(statusTasks);
        }

        public async Task ConnectAsync(VpnConnection connection)
        {
            var provider = _providers.FirstOrDefault(p => p.ProviderType == connection.Type);
            if (provider != null)
            {
                // IsConnected changes only when the provider reports success; a connection with no
                // matching provider is left as it is.
                if (await provider.ConnectAsync(connection))
                {
                    connection.IsConnected = true;
                }
            }
        }

        public async Task DisconnectAsync(VpnConnection connection)
        {
            var provider = _providers.FirstOrDefault(p => p.ProviderType == connection.Type);
            if (provider != null)
            {
                if (await provider.DisconnectAsync(connection))
                {
                    connection.IsConnected = false;
                }
            }
        }
    }
}
