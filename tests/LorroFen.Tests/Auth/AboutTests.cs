using LorroFen.Services.Common;

namespace LorroFen.Tests.Auth;

public class AboutTests : IDisposable
{
    private readonly LicenseServerSession _session = new();

    public void Dispose() => _session.Dispose();

    [Fact]
    public async Task Changelog_FromTheServer_GivesVersionsLines_AndResolvesTheDownloadLink()
    {
        var file = Path.Combine(_session.AppData, "changelog.json");
        File.WriteAllText(file, """
            {"plugin":"LorroFen","latest_version":"2.1.0","download_url_single":"/files/LorroFen.exe",
             "versions":[{"version":"2.1.0","date":"01.12.2026","changes":["Исправлено: [Марки] сдвиг","", "без вида"]}]}
            """);
        _session.Server.ChangelogFile = file;

        var info = await new ChangelogService().GetChangelogAsync();
        var url = await ChangelogService.ResolveDownloadUrlAsync(info.download_url_single);

        Assert.Equal("2.1.0", info.latest_version);
        Assert.Equal(["Исправлено|Марки — |сдвиг", "•||без вида"],
            info.versions[0].Lines.Select(l => l.KindDisplay + "|" + l.CommandDisplay + "|" + l.Text));
        Assert.Equal(_session.Server.Url + "/files/LorroFen.exe", url);
    }

    [Fact]
    public async Task Changelog_WithoutItsSetting_Throws_AsCallersTreatNoNetwork()
    {
        ServerSettings.Save(new ServerSettings { ApiUrl = _session.Server.Url });

        await Assert.ThrowsAsync<InvalidOperationException>(() => new ChangelogService().GetChangelogAsync());
    }
}
