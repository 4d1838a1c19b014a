/*
 * Runs the VPN manager and its view model against a shell script placed first on PATH that answers
 * as the VPN client. It then checks a TCP port probe against one listening and one closed loopback
 * port. The script keeps its connection state and a log of its arguments in files beside it. That
 * lets the test change the state from outside and count the up and down calls.
 */
using System.Net;
using System.Net.Sockets;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn;
using LorroFen.Tray.Services.Vpn.Providers;
using LorroFen.Tray.ViewModels;

namespace LorroFen.Tests.Tray;

public class VpnTests
{
    // Plays the netbird client: remembers up/down in a file beside it and logs each call.
    private const string NetBirdScript = """
        #!/bin/sh
        here="$(dirname "$0")"
        echo "$*" >> "$here/calls"
        case "$1" in
          version) echo "0.30.0" ;;
          up) echo "Management: Connected" > "$here/state" ;;
          down) echo "Management: Disconnected" > "$here/state" ;;
          status) cat "$here/state" 2>/dev/null || echo "Management: Disconnected" ;;
        esac
        """;

    [Fact]
    public async Task VpnManager_ConnectsAndDisconnectsThroughTheProviderOfTheType_AndRefreshesStatuses()
    {
        var dir = Directory.CreateTempSubdirectory("lorrofen-vpn").FullName;
        var script = Path.Combine(dir, "netbird");
        // Carriage returns are stripped and a final newline added, so the shell reads the script
        // the same way whatever line endings the source has.
        File.WriteAllText(script, NetBirdScript.Replace("\r", "") + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        // Prepending the temporary folder makes the provider find the script before any installed
        // client. PATH is restored in finally.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + oldPath);
        try
        {
            // RefreshConnectionsAsync rebuilds the list on the WPF dispatcher, which the tests cannot
            // reach, so the manager's list is filled from the provider as that method does.
            var manager = new VpnManager();
            var listed = (await new NetBirdProvider().GetConnectionsAsync()).ToList();
            var netbird = Assert.Single(listed);
            Assert.Equal(VpnType.NetBird, netbird.Type);
            // A Windows entry of the same name must not reach the netbird client.
            var windows = new VpnConnection { Name = "NetBird", Type = VpnType.Windows };
            manager.Connections.Add(netbird);
            manager.Connections.Add(windows);
            var vm = new VpnManagerViewModel(manager);

            // Toggling a disconnected entry connects it through the provider for its own type; the
            // Windows entry with the same name stays off.
            await vm.ToggleConnectionCommand.ExecuteAsync(netbird);
            Assert.True(netbird.IsConnected);
            Assert.False(windows.IsConnected);
            Assert.False(netbird.IsConnecting);

            await vm.ToggleConnectionCommand.ExecuteAsync(netbird);
            Assert.False(netbird.IsConnected);

            // Connected outside the tray: the next status refresh shows it.
            File.WriteAllText(Path.Combine(dir, "state"), "Management: Connected\n");
            await manager.RefreshStatusesAsync();
            Assert.True(netbird.IsConnected);
            Assert.False(windows.IsConnected);

            // Only up and down lines are kept from the log. Seeing exactly one up and one down
            // shows the Windows entry never reached the script.
            var calls = File.ReadAllLines(Path.Combine(dir, "calls")).Where(c => c is "up" or "down");
            Assert.Equal(["up", "down"], calls);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task CompatibilityTest_ReportsAPortThatAnswersAndOneThatDoesNot()
    {
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        // Stopping the second listener leaves a port that was free a moment ago and that nothing
        // now listens on.
        closed.Stop();
        try
        {
            var tester = new CompatibilityTester();
            var open = await tester.CheckPortAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var shut = await tester.CheckPortAsync("127.0.0.1", closedPort);

            Assert.True(open.Success, open.Message);
            Assert.False(shut.Success);
            Assert.Contains(closedPort.ToString(), shut.Message);
        }
        finally
        {
            listener.Stop();
        }
    }
}
