/*
 * Binds the VPN window to VpnManager and a CompatibilityTester. The toolkit generates bindable
 * TestTargetHost and TestResults properties from the marked fields, and a command for each
 * [RelayCommand] method. Toggling a connection calls the manager in the matching direction and
 * then re-reads all statuses. Refreshing rebuilds the whole list, and the test command appends one
 * line per check to TestResults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn;

namespace LorroFen.Tray.ViewModels
{
    public partial class VpnManagerViewModel : ObservableObject
    {
        private readonly VpnManager _vpnManager;

        /// <summary>
        /// Returns the manager's own collection, so its rebuilds reach bound views without any
        /// copying.
        /// </summary>
        public ObservableCollection<VpnConnection> Connections => _vpnManager.Connections;

        private readonly CompatibilityTester _tester = new();

        [ObservableProperty]
        private string _testTargetHost = "127.0.0.1";

        [ObservableProperty]
        private string _testResults = string.Empty;

        public VpnManagerViewModel(VpnManager vpnManager)
        {
            _vpnManager = vpnManager;
        }

        [RelayCommand]
        private async Task ToggleConnectionAsync(VpnConnection? connection)
        {
            if (connection == null) return;

            // The busy flags block a second toggle on the same connection while one is still
            // running.
            if (connection.IsConnecting || connection.IsDisconnecting) return;

            try
            {
                // The direction follows the last known state: a connected entry is disconnected,
                // and anything else is connected.
                if (connection.IsConnected)
                {
                    connection.IsDisconnecting = true;
                    await _vpnManager.DisconnectAsync(connection);
                }
                else
                {
                    connection.IsConnecting = true;
                    await _vpnManager.ConnectAsync(connection);
                }

                // A small delay to allow the service to change state
                await Task.Delay(1000);
                // Statuses are re-read after the wait, so the displayed state comes from the
                // providers and not only from the flag the manager set.
                await _vpnManager.RefreshStatusesAsync();
                OnPropertyChanged(nameof(Connections));
            }
            finally
            {
                // Both flags are cleared even if a call throws, so the connection can be toggled
                // again.
                connection.IsConnecting = false;
                connection.IsDisconnecting = false;
            }
        }

        [RelayCommand]
        private async Task RefreshVpnAsync()
        {
            await _vpnManager.RefreshConnectionsAsync();
            OnPropertyChanged(nameof(Connections));
        }

        [RelayCommand]
        private async Task RunCompatibilityTestAsync()
        {
            TestResults = "Running tests...\n";
            var pingResult = await _tester.PingHostAsync(TestTargetHost);
            TestResults += pingResult.Message + "\n";

            // The checks run one after another, so an unreachable target can take about six
            // seconds from the three two-second timeouts.
            var port808 = await _tester.CheckPortAsync(TestTargetHost, 808);
            var port443 = await _tester.CheckPortAsync(TestTargetHost, 443);

            TestResults += port808.Message + "\n";
            TestResults += port443.Message + "\n";

            var subnet = _tester.CheckSubnetConflicts();
            TestResults += subnet.Message + "\n";
        }
    }
}
