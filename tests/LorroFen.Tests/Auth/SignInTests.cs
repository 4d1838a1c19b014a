/*
 * Exercises sign-in, consent and password reset end to end against a licence server on a loopback
 * port. Each instance owns a LicenseServerSession, so it has its own config folder and server.
 * Tests take AuthService instances from _session.Services(), and a fresh instance models a new
 * add-in session, so comparing two instances shows what was stored rather than held in memory.
 * Consent versions are changed on the server mid-test to drive the refusal paths. server.json is
 * rewritten to move requests between a main and a reserve server.
 */
using LorroFen.Core.Licensing;
using LorroFen.Services.Common;
using LorroFen.Stubs.LicenseServer;

namespace LorroFen.Tests.Auth;

/// <summary>
/// xUnit builds a new instance per test, so each test gets a fresh session, and Dispose restores
/// the environment variables and deletes the folder.
/// </summary>
public class SignInTests : IDisposable
{
    private readonly LicenseServerSession _session = new();

    public void Dispose() => _session.Dispose();

    [Fact]
    public async Task SignIn_KeepsTheTokenAcrossSessions_AndLogOutClearsIt()
    {
        var (_, auth, _) = _session.Services();
        Assert.False(auth.IsLoggedIn());

        // The test expects registration with the client's built-in consent version to succeed
        // while the server's consent version is left as it started.
        Assert.True((await auth.RegisterAsync("a@test.example", "pw1", PersonalData.ConsentVersion)).Success);
        var login = await auth.LoginAsync("a@test.example", "pw1");

        Assert.True(login.Success);
        // A null Consent means the server had no newer consent text to put to the user.
        Assert.Null(login.Consent);
        Assert.True(auth.IsLoggedIn());
        // A new Revit session reads the stored token.
        var next = _session.Services().Auth;
        // Equal tokens from two separate AuthService instances show the token was written to the
        // session's config folder, not only kept in memory.
        Assert.Equal(auth.GetToken(), next.GetToken());

        await next.LogoutAsync();
        Assert.False(next.IsLoggedIn());
        // A third instance checks that the stored token was removed, not just forgotten by the
        // second instance.
        Assert.False(_session.Services().Auth.IsLoggedIn());
        // The server dropped the session too: the old token no longer opens the account.
        var info = await TestHost.Get<ApiClient>().PostAsync<AccountInfoResponse>("/account/info", new { token = auth.GetToken() });
        // A 401 status, rather than a transport failure, shows the server itself now rejects the
        // old token.
        Assert.Equal(401, info.StatusCode);
    }

    [Fact]
    public async Task SignIn_WithAWrongPassword_FailsWithTheServersMessage_AndStoresNothing()
    {
        var (_, auth, _) = _session.Services();
        await auth.RegisterAsync("b@test.example", "right", PersonalData.ConsentVersion);

        var result = await auth.LoginAsync("b@test.example", "wrong");

        Assert.False(result.Success);
        // The message is the server's text passed through unchanged, so this string must match
        // what the licence server returns.
        Assert.Equal("Неверный email или пароль.", result.ErrorMessage);
        Assert.False(auth.IsLoggedIn());
    }

    [Fact]
    public async Task ConsentAnswersFromTheServer_ReachAuthResultConsent()
    {
        var (_, auth, _) = _session.Services();
        // Raising the server's consent version makes the client's built-in version outdated for
        // the register call below.
        _session.Server.ConsentVersion = "3";

        // Registering against an outdated text: refused, with the server's current consent.
        var register = await auth.RegisterAsync("c@test.example", "pw", PersonalData.ConsentVersion);
        Assert.False(register.Success);
        // The refusal carries the server's current consent, and resubmitting its Version is how
        // the client catches up.
        Assert.Equal("3", register.Consent.Version);

        Assert.True((await auth.RegisterAsync("c@test.example", "pw", register.Consent.Version)).Success);
        // Bumping again after registration lets login succeed while still reporting that a newer
        // consent is pending.
        _session.Server.ConsentVersion = "4";

        // Signed in, but the text changed since: the consent comes with the success.
        var login = await auth.LoginAsync("c@test.example", "pw");
        Assert.True(login.Success);
        Assert.Equal("4", login.Consent.Version);

        // Accepting a version older than the server's current one is refused and returns the
        // current consent again, as registration did.
        var stale = await auth.AcceptConsentAsync("3");
        Assert.False(stale.Success);
        Assert.Equal("4", stale.Consent.Version);
        Assert.True((await auth.AcceptConsentAsync(login.Consent.Version)).Success);
    }

    [Fact]
    public async Task PasswordReset_ByTheMailedCode_SetsTheNewPassword()
    {
        var (_, auth, _) = _session.Services();
        await auth.RegisterAsync("d@test.example", "old", PersonalData.ConsentVersion);

        Assert.True((await auth.RequestPasswordResetAsync("d@test.example")).Success);
        // SentCode reads the code the server recorded for that address, in place of reading mail.
        var code = _session.Server.SentCode("d@test.example");
        // Prefixing the code makes it wrong, so this reset must fail and leave the old password in
        // place.
        Assert.False((await auth.ResetPasswordAsync("d@test.example", "x" + code, "new")).Success);
        // An upper-case letter and a trailing space in the address still match the account, so the
        // address is normalised before the reset lookup.
        Assert.True((await auth.ResetPasswordAsync("D@test.example ", code, "new")).Success);

        // The old password being refused confirms that the earlier successful reset replaced it.
        Assert.False((await auth.LoginAsync("d@test.example", "old")).Success);
        Assert.True((await auth.LoginAsync("d@test.example", "new")).Success);
    }

    [Fact]
    public async Task PasswordReset_WhenTheMainServerWasDown_SendsTheCodeBackToTheReserveThatMailedIt()
    {
        // A second licence server acts as the reserve, and using disposes it at the end of the
        // test.
        using var reserve = LicenseServer.Start();
        var (_, auth, _) = _session.Services();
        // The same account on both servers; the main one is down when the code is asked for.
        await auth.RegisterAsync("f@test.example", "old", PersonalData.ConsentVersion);
        // Pointing server.json at the reserve sends the next register there, so the same account
        // exists on both servers.
        ServerSettings.Save(new ServerSettings { ApiUrl = reserve.Url });
        await auth.RegisterAsync("f@test.example", "old", PersonalData.ConsentVersion);
        // Nothing is expected to listen on port 1, so requests to the main URL fail and the client
        // has to use ReserveApiUrl.
        ServerSettings.Save(new ServerSettings { ApiUrl = "http://127.0.0.1:1", ReserveApiUrl = reserve.Url });

        Assert.True((await auth.RequestPasswordResetAsync("f@test.example")).Success);
        // No code on the main server shows the request was answered by the reserve.
        Assert.Null(_session.Server.SentCode("f@test.example"));

        // The main server is back; the code still goes to the reserve.
        ServerSettings.Save(new ServerSettings { ApiUrl = _session.Server.Url, ReserveApiUrl = reserve.Url });
        // The main server is reachable again, so this reset succeeds only if the client sends the
        // code to the server that mailed it.
        Assert.True((await auth.ResetPasswordAsync("f@test.example", reserve.SentCode("f@test.example"), "new")).Success);

        // The main server still accepts the old password, showing the reset changed only the
        // reserve's account.
        Assert.True((await auth.LoginAsync("f@test.example", "old")).Success);
        // Pointing at the reserve alone checks that the new password took effect there.
        ServerSettings.Save(new ServerSettings { ApiUrl = reserve.Url });
        Assert.True((await auth.LoginAsync("f@test.example", "new")).Success);
    }
}
