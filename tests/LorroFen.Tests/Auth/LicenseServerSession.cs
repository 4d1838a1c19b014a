using LorroFen.Services.Common;
using LorroFen.Stubs.LicenseServer;

namespace LorroFen.Tests.Auth;

/// <summary>
/// A licence server stand-in on a free loopback port, and a private %AppData% (token, licence caches,
/// server.json) whose server.json points the add-in at it.
/// </summary>
internal sealed class LicenseServerSession : IDisposable
{
    private readonly string _savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _savedAppData = Environment.GetEnvironmentVariable("APPDATA");

    public string AppData { get; } = Directory.CreateTempSubdirectory("lorrofen-auth-").FullName;
    public LicenseServer Server { get; } = LicenseServer.Start();

    public LicenseServerSession()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("APPDATA", AppData);
        ServerSettings.Save(new ServerSettings { ApiUrl = Server.Url, ChangelogUrl = Server.Url + "/changelog" });
    }

    /// <summary>
    /// The services as Host registers them: Host's ApiClient (it reads server.json at each request),
    /// AuthService on it, LicenseManager on both. Those two keep their own instances: Host's are
    /// singletons that hold the token and the refusals in memory, and each call stands for a new session.
    /// </summary>
    public (ApiClient Api, AuthService Auth, LicenseManager Licenses) Services()
    {
        var api = TestHost.Get<ApiClient>();
        var auth = new AuthService(api);
        return (api, auth, new LicenseManager(auth, api));
    }

    /// <summary>Registers and signs in a user who accepted the server's current consent.</summary>
    public async Task<AuthService> SignedIn(string email = "user@test.example")
    {
        var auth = Services().Auth;
        Assert.True((await auth.RegisterAsync(email, "secret", Server.ConsentVersion)).Success);
        Assert.True((await auth.LoginAsync(email, "secret")).Success);
        return auth;
    }

    public void Dispose()
    {
        Server.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfigHome);
        Environment.SetEnvironmentVariable("APPDATA", _savedAppData);
        Directory.Delete(AppData, true);
    }
}
