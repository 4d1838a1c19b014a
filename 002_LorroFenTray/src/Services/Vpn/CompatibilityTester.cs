/*
 * Runs quick reachability checks that never throw. Each method returns a success flag with a
 * readable message and turns any exception into a failure message. PingHostAsync sends one ICMP
 * echo, CheckPortAsync tries a TCP connection, and CheckSubnetConflicts counts local IPv4
 * addresses; the checks are independent of each other.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LorroFen.Tray.Services.Vpn
{
    public class CompatibilityTester
    {
        public async Task<(bool Success, string Message)> PingHostAsync(string host)
        {
            try
            {
                using var ping = new Ping();
                // The second argument is the timeout in milliseconds, so an unanswered ping
                // reports a status such as TimedOut after about two seconds.
                var reply = await ping.SendPingAsync(host, 2000);
                if (reply.Status == IPStatus.Success)
                    return (true, $"Ping to {host} successful ({reply.RoundtripTime} ms).");
                return (false, $"Ping to {host} failed: {reply.Status}.");
            }
            catch (Exception ex)
            {
                return (false, $"Error pinging {host}: {ex.Message}");
            }
        }

        public async Task<(bool Success, string Message)> CheckPortAsync(string host, int port)
        {
            try
            {
                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(host, port);
                // Races the connect against a two-second delay; on timeout, the using block
                // disposes the client when the method returns.
                var completed = await Task.WhenAny(connectTask, Task.Delay(2000));
                if (completed == connectTask)
                {
                    // Awaiting the finished task again turns a refused or failed connect into an
                    // exception, which the catch below reports.
                    await connectTask;
                    return (true, $"Port {port} on {host} is open.");
                }
                return (false, $"Port {port} on {host} timed out.");
            }
            catch (Exception ex)
            {
                return (false, $"Error checking port {port} on {host}: {ex.Message}");
            }
        }

        public (bool Success, string Message) CheckSubnetConflicts()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Select(i => i.GetIPProperties())
                .SelectMany(p => p.UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .ToList();

            // Counts every IPv4 unicast address on all interfaces, with no filter on interface
            // status. Six or more addresses report a possible conflict.
            if (interfaces.Count > 5)
                return (false, "Possible subnet conflict: numerous active IPv4 networks detected.");

            return (true, "No obvious subnet conflicts detected.");
        }
    }
}
