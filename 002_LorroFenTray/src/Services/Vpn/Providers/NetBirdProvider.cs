using System.Collections.Generic;
using System.Threading.Tasks;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services.Vpn.Helpers;

namespace LorroFen.Tray.Services.Vpn.Providers
{
    public class NetBirdProvider : IVpnProvider
    {
        /// <summary>
        /// NetBird has one network per machine: a single entry, shown when the netbird program
        /// answers, brought up and down with "netbird up" and "netbird down".
        /// </summary>
        public VpnType ProviderType => VpnType.NetBird;

        private const string NetBirdCli = "netbird";
        private const string ConnectionName = "NetBird";

        public async Task<IEnumerable<VpnConnection>> GetConnectionsAsync()
        {
            var list = new List<VpnConnection>();
            var version = await CommandRunner.RunAsync(NetBirdCli, "version");
            if (!string.IsNullOrWhiteSpace(version))
                list.Add(new VpnConnection { Name = ConnectionName, Type = ProviderType });
            return list;
        }

        public async Task<bool> GetStatusAsync(VpnConnection connection)
        {
            // "netbird status" reports the link to the management server; it is up only when connected.
            var result = await CommandRunner.RunAsync(NetBirdCli, "status");
            return result.Contains("Management: Connected");
        }

        public async Task<bool> ConnectAsync(VpnConnection connection)
        {
            await CommandRunner.RunAsync(NetBirdCli, "up");
            return await GetStatusAsync(connection);
        }

        public async Task<bool> DisconnectAsync(VpnConnection connection)
        {
            await CommandRunner.RunAsync(NetBirdCli, "down");
            return !await GetStatusAsync(connection);
        }
    }
}
