using LorroFen.Commands;
using LorroFen.Services.Common;

namespace LorroFen.Tests.Auth;

public class LicenseGateTests : IDisposable
{
    private readonly LicenseServerSession _session = new();

    public void Dispose() => _session.Dispose();

    /// <summary>
    /// ResetCache deletes files by the license_cache_*.dat pattern, so this name must keep that
    /// form.
    /// </summary>
    private string CacheFile(string module) =>
        Path.Combine(HardwareInfoHelper.AppDataDir(), "license_cache_" + module + ".dat");

    /// <summary>A cache file as a successful check would leave it, written `age` ago.</summary>
    private void WriteCache(string module, TimeSpan age) =>
        File.WriteAllText(CacheFile(module), (DateTime.UtcNow - age).ToString("o"));

    /// <summary>
    /// Cases: no cache file, one 0.1 day (2.4 h) old, and one 5 days old.
    /// </summary>
    public static TheoryData<bool, double> CacheCases => new()
    {
        { false, 0 },
        { true, 0.1 },
        { true, 5 },
    };

    [Theory]
    [MemberData(nameof(CacheCases))]
    public async Task EveryModule_IsRefused_Online_WithOrWithoutACacheFile(bool cache, double ageDays)
    {
        await _session.SignedIn();
        var licenses = _session.Services().Licenses;

        // The signed-in test account holds no licences, so no cache file, fresh or five days old,
        // may authorize any module.
        foreach (var module in LicenseModules.All)
        {
            if (cache) WriteCache(module, TimeSpan.FromDays(ageDays));

            // As LicenseGuard asks, then as the Plus tab asks.
            var guard = await licenses.CheckAccessAsync(module, false, true);
            var tab = await licenses.CheckAccessAsync(module, interactive: true, requireOnline: false);

            Assert.False(guard.IsAuthorized);
            Assert.False(tab.IsAuthorized);
            // No consent comes back while the server's consent version matches the one signed.
            Assert.Null(guard.Consent);
            Assert.Contains(module, guard.ErrorMessage);
        }
    }

    [Theory]
    [MemberData(nameof(CacheCases))]
    public async Task EveryModule_IsRefused_Offline_WithOrWithoutACacheFile(bool cache, double ageDays)
    {
        await _session.SignedIn();
        var licenses = _session.Services().Licenses;
        _session.Server.Dispose();

        foreach (var module in LicenseModules.All)
        {
            if (cache) WriteCache(module, TimeSpan.FromDays(ageDays));

            var guard = await licenses.CheckAccessAsync(module, false, true);
            var tab = await licenses.CheckAccessAsync(module, interactive: true, requireOnline: false);

            Assert.False(guard.IsAuthorized);
            Assert.False(tab.IsAuthorized);
            // Even a 2.4-hour-old cache earns no offline grace period.
            Assert.False(tab.IsOfflineGracePeriod);
            Assert.StartsWith("Нет связи с сервером лицензий", guard.ErrorMessage);
        }
    }

    [Fact]
    public async Task WithoutSignIn_OrWithAnOutdatedConsent_TheCheckRefuses()
    {
        var licenses = _session.Services().Licenses;
        Assert.False((await licenses.CheckAccessAsync(LicenseModules.BIM, false, true)).IsAuthorized);

        await _session.SignedIn();
        // A consent version the client has not accepted refuses the check and comes back in the
        // result.
        _session.Server.ConsentVersion = "9";
        var result = await _session.Services().Licenses.CheckAccessAsync(LicenseModules.BIM, false, true);

        Assert.False(result.IsAuthorized);
        Assert.Equal("9", result.Consent.Version);
    }

    [Fact]
    public async Task TheCacheFile_RoundTripsItsName_IsRecentOnlyWithinItsAge_AndLogOutResetsIt()
    {
        WriteCache(LicenseModules.Plus, TimeSpan.FromHours(2));
        WriteCache(LicenseModules.MEP, TimeSpan.FromDays(4));

        var plus = LicenseManager.GetLastSuccessfulCheck(LicenseModules.Plus);
        // The file holds UTC but the difference is taken from local Now, so GetLastSuccessfulCheck
        // must return local time or the 1.9–2.1 h window fails away from UTC.
        Assert.InRange(DateTime.Now - plus, TimeSpan.FromHours(1.9), TimeSpan.FromHours(2.1));
        Assert.True(LicenseManager.IsRecent(plus, TimeSpan.FromDays(3)));
        Assert.False(LicenseManager.IsRecent(LicenseManager.GetLastSuccessfulCheck(LicenseModules.MEP), TimeSpan.FromDays(3)));
        // A check stamped in the future counts as not recent.
        Assert.False(LicenseManager.IsRecent(DateTime.Now.AddDays(1), TimeSpan.FromDays(3)));
        // No file gives DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, LicenseManager.GetLastSuccessfulCheck(LicenseModules.AR));

        _session.Services().Licenses.ResetCache();

        Assert.Equal(DateTime.MinValue, LicenseManager.GetLastSuccessfulCheck(LicenseModules.Plus));
        Assert.Empty(Directory.GetFiles(HardwareInfoHelper.AppDataDir(), "license_cache_*.dat"));
    }

    [Fact]
    public async Task AccountInfo_ShowsTheSignedInUser_WithNoLicences()
    {
        var auth = await _session.SignedIn("e@test.example");

        var info = await TestHost.Get<ApiClient>().PostAsync<AccountInfoResponse>("/account/info", new { token = auth.GetToken() });

        Assert.True(info.Success);
        Assert.Equal("e@test.example", info.Data.email);
        Assert.Empty(info.Data.licenses);
    }

    [Fact]
    public async Task AServerRefusal_IsRemembered_ForTheGuardsFirstAsk_UntilDenialsAreCleared()
    {
        await _session.SignedIn();
        var licenses = _session.Services().Licenses;
        var refused = await licenses.CheckAccessAsync(LicenseModules.Export, false, true);
        _session.Server.Dispose();

        // While offline, the non-interactive ask returns the very refusal object it got online; an
        // interactive ask goes to the server and reports no connection.
        Assert.Same(refused, await licenses.CheckAccessAsync(LicenseModules.Export, false, true));
        Assert.StartsWith("Нет связи", (await licenses.CheckAccessAsync(LicenseModules.Export, true, true)).ErrorMessage);

        licenses.ClearDenials();
        // After ClearDenials the non-interactive ask reaches the server too.
        Assert.StartsWith("Нет связи", (await licenses.CheckAccessAsync(LicenseModules.Export, false, true)).ErrorMessage);
    }
}
