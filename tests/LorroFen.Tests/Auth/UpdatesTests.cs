/*
 * Covers two server-driven update paths. ChangelogService downloads the changelog and parses it
 * into display lines. UpdatePolicy turns the version hints from the client hello request into
 * update and block flags. Each test owns a LicenseServerSession whose server.json names a
 * changelog URL unless the test overwrites it. UpdatePolicy keeps static state, so the hello test
 * resets it in a finally block.
 */
using LorroFen.Services.Common;

namespace LorroFen.Tests.Auth;

public class UpdatesTests : IDisposable
{
    private readonly LicenseServerSession _session = new();

    public void Dispose() => _session.Dispose();

    [Fact]
    public async Task Changelog_FromTheServer_GivesVersionsLines_AndResolvesTheDownloadLink()
    {
        var file = Path.Combine(_session.AppData, "changelog.json");
        // The changelog is written to the session's temp folder and served by the licence server,
        // and its download link is relative so the test can check how it is resolved.
        File.WriteAllText(file, """
            {"plugin":"LorroFen","latest_version":"2.1.0","download_url_single":"/files/LorroFen.exe",
             "versions":[{"version":"2.1.0","date":"01.12.2026","changes":["Исправлено: [Марки] сдвиг","", "без вида"]}]}
            """);
        _session.Server.ChangelogFile = file;

        var info = await new ChangelogService().GetChangelogAsync();
        // ResolveDownloadUrlAsync is static, and the test expects it to put the server's URL in
        // front of the relative path.
        var url = await ChangelogService.ResolveDownloadUrlAsync(info.download_url_single);

        Assert.Equal("2.1.0", info.latest_version);
        // Worked example: "Исправлено: [Марки] сдвиг" splits into kind Исправлено, command "Марки
        // — " and text сдвиг; the empty entry yields no line; "без вида", having no kind, shows a
        // bullet. Three entries therefore give two lines.
        Assert.Equal(["Исправлено|Марки — |сдвиг", "•||без вида"],
            info.versions[0].Lines.Select(l => l.KindDisplay + "|" + l.CommandDisplay + "|" + l.Text));
        Assert.Equal(_session.Server.Url + "/files/LorroFen.exe", url);
    }

    [Fact]
    public async Task Changelog_WithoutItsSetting_Throws_AsCallersTreatNoNetwork()
    {
        // Saving settings with only ApiUrl leaves ChangelogUrl unset, and the test expects that to
        // raise the same exception callers handle as having no network.
        ServerSettings.Save(new ServerSettings { ApiUrl = _session.Server.Url });

        await Assert.ThrowsAsync<InvalidOperationException>(() => new ChangelogService().GetChangelogAsync());
    }

    [Fact]
    public async Task UpdatePolicy_FromTheClientHello_Blocks_WhenTheServersMinimumIsAboveTheInstalledVersion()
    {
        var auth = await _session.SignedIn();

        // Sets the server's minimum version and force flag, then sends the same payload
        // ClientHello builds and feeds the reply into UpdatePolicy.
        async Task Hello(string minimum, bool force)
        {
            _session.Server.MinSupportedVersion = minimum;
            _session.Server.ForceUpdate = force;
            // The request ClientHello sends, and what it does with the answer.
            var response = await TestHost.Get<ApiClient>().PostAsync<ClientHelloResponse>("/client/hello", new
            {
                token = auth.GetToken(),
                machine_hash = HardwareInfoHelper.GetMachineHash(),
                machine_name = HardwareInfoHelper.GetMachineName(),
                client_info = ClientInfo.ToPayload(),
            });
            Assert.True(response.Success);
            UpdatePolicy.Apply(response.Data);
        }

        try
        {
            // A minimum of 999.0 is above the installed version, so an update is needed, and the
            // force flag turns that into a block.
            await Hello("999.0", force: true);
            Assert.True(UpdatePolicy.NeedsUpdate);
            Assert.True(UpdatePolicy.IsBlocked);

            // Without force, the same minimum still asks for an update but no longer blocks.
            await Hello("999.0", force: false);
            Assert.True(UpdatePolicy.NeedsUpdate);
            Assert.False(UpdatePolicy.IsBlocked);

            // A minimum equal to the installed PluginVersion needs no update, so force alone does
            // not block.
            await Hello(ClientInfo.PluginVersion, force: true);
            Assert.False(UpdatePolicy.NeedsUpdate);
            Assert.False(UpdatePolicy.IsBlocked);
        }
        finally
        {
            // UpdatePolicy is static, so empty hints are applied to reset it whether or not the
            // asserts passed.
            UpdatePolicy.Apply(new ServerVersionHints());
        }
    }
}
