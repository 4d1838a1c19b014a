// Stand-in for the LorroFen sign-in and licence server (the add-in's ApiClient and ChangelogService
// talk to it): a loopback HTTP server answering the paths the client calls, in the shapes of the
// add-in's DTOs (LoginResponse, ConsentInfo, AccountInfoResponse, ClientHelloResponse, ChangelogInfo).
// Users, sessions and reset codes live in memory. Its licence check always refuses.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorroFen.Stubs.LicenseServer;

public sealed class LicenseServer : IDisposable
{
    private sealed class User
    {
        public string Password;
        public string ConsentVersion;
    }

    private readonly HttpListener _listener;
    private readonly object _lock = new();
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _resetCodes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Current consent text version; a user who accepted another one is asked again.</summary>
    public string ConsentVersion { get; set; } = "2";

    /// <summary>Version hints sent by /client/hello.</summary>
    public string MinSupportedVersion { get; set; }
    public string LatestVersion { get; set; }
    public string UpdateMessage { get; set; }
    public bool ForceUpdate { get; set; }

    /// <summary>JSON file served as GET /changelog; without it the path answers 404.</summary>
    public string ChangelogFile { get; set; }

    /// <summary>Base address, e.g. http://127.0.0.1:5057.</summary>
    public string Url { get; }

    private LicenseServer(HttpListener listener, string url)
    {
        _listener = listener;
        Url = url;
    }

    /// <summary>Starts on 127.0.0.1; port 0 takes a free port.</summary>
    public static LicenseServer Start(int port = 0)
    {
        for (var attempt = 0; ; attempt++)
        {
            var chosen = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                // Another process took the free port between the probe and the start.
                listener.Close();
                continue;
            }

            var server = new LicenseServer(listener, $"http://127.0.0.1:{chosen}");
            Task.Run(server.Serve);
            return server;
        }
    }

    /// <summary>The mailbox: the last password-reset code sent to this address, or null.</summary>
    public string SentCode(string email)
    {
        lock (_lock)
            return _resetCodes.TryGetValue(email, out var code) ? code : null;
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch (ObjectDisposedException) { }
        _listener.Close();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return;
            }

            try
            {
                var (status, body) = Handle(context.Request);
                var bytes = body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("request failed: " + e.Message);
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }
    }

    private (int, string) Handle(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "GET" && path == "/changelog")
        {
            return ChangelogFile != null && File.Exists(ChangelogFile)
                ? (200, File.ReadAllText(ChangelogFile))
                : Error(404, "Changelog не найден.");
        }

        if (request.HttpMethod != "POST")
            return Error(405, "Метод не поддерживается.");

        Dictionary<string, JsonElement> fields;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(reader.ReadToEnd()) ?? new();
        }
        catch (JsonException)
        {
            return Error(400, "Тело запроса — не JSON.");
        }

        string Field(string name) =>
            fields.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        lock (_lock)
        {
            return path switch
            {
                "/auth/register" => Register(Field("email"), Field("password"), Field("consent_version")),
                "/auth/login" => Login(Field("email"), Field("password")),
                "/auth/consent" => AcceptConsent(Field("token"), Field("consent_version")),
                "/auth/logout" => Logout(Field("token")),
                "/auth/password/request" => RequestReset(Field("email")),
                "/auth/password/reset" => Reset(Field("email"), Field("code"), Field("new_password")),
                "/account/info" => AccountInfo(Field("token")),
                "/license/check" => CheckLicense(Field("token"), Field("module")),
                "/client/hello" => Ok(new
                {
                    ok = true,
                    min_supported_version = MinSupportedVersion,
                    latest_version = LatestVersion,
                    update_message = UpdateMessage,
                    force_update = ForceUpdate,
                }),
                _ => Error(404, "not_found"),
            };
        }
    }

    private (int, string) Register(string email, string password, string consentVersion)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return Error(400, "Заполните email и пароль.");
        if (consentVersion != ConsentVersion)
            return ConsentRequired(400);
        if (_users.ContainsKey(email.Trim()))
            return Error(409, "Пользователь с таким email уже зарегистрирован.");

        _users[email.Trim()] = new User { Password = password, ConsentVersion = consentVersion };
        return Ok(new { ok = true });
    }

    private (int, string) Login(string email, string password)
    {
        if (email == null || !_users.TryGetValue(email.Trim(), out var user) || user.Password != password)
            return Error(401, "Неверный email или пароль.");

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _sessions[token] = email.Trim();
        return Ok(new
        {
            token,
            user_id = email.Trim().ToLowerInvariant(),
            email = email.Trim(),
            consent_required = user.ConsentVersion != ConsentVersion,
            consent_version = ConsentVersion,
        });
    }

    private (int, string) AcceptConsent(string token, string consentVersion)
    {
        if (!TryUser(token, out var user, out _))
            return SessionExpired();
        if (consentVersion != ConsentVersion)
            return ConsentRequired(400);

        user.ConsentVersion = consentVersion;
        return Ok(new { ok = true });
    }

    private (int, string) Logout(string token)
    {
        if (token != null)
            _sessions.Remove(token);
        return Ok(new { ok = true });
    }

    private (int, string) RequestReset(string email)
    {
        // The same answer whether or not the account exists.
        if (email != null && _users.ContainsKey(email.Trim()))
        {
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _resetCodes[email.Trim()] = code;
            Console.WriteLine($"password reset code for {email.Trim()}: {code}");
        }
        return Ok(new { ok = true });
    }

    private (int, string) Reset(string email, string code, string newPassword)
    {
        if (email == null || code == null || string.IsNullOrEmpty(newPassword)
            || !_resetCodes.TryGetValue(email.Trim(), out var sent) || sent != code.Trim())
            return Error(400, "Неверный или устаревший код.");

        _resetCodes.Remove(email.Trim());
        _users[email.Trim()].Password = newPassword;
        return Ok(new { ok = true });
    }

    private (int, string) AccountInfo(string token)
    {
        if (!TryUser(token, out _, out var email))
            return SessionExpired();
        // No licences are ever issued here.
        return Ok(new { email, licenses = Array.Empty<object>() });
    }

    /// <summary>Always refuses: a valid session gets the consent question or a plain refusal.</summary>
    private (int, string) CheckLicense(string token, string module)
    {
        if (!TryUser(token, out var user, out _))
            return SessionExpired();
        if (user.ConsentVersion != ConsentVersion)
            return ConsentRequired(403);

        return (403, JsonSerializer.Serialize(new
        {
            authorized = false,
            error = $"Нет активной лицензии на модуль «{module}».",
        }));
    }

    private bool TryUser(string token, out User user, out string email)
    {
        user = null;
        email = null;
        return token != null && _sessions.TryGetValue(token, out email) && _users.TryGetValue(email, out user);
    }

    private (int, string) ConsentRequired(int status) =>
        (status, JsonSerializer.Serialize(new
        {
            error = "consent_required",
            consent_required = true,
            consent_version = ConsentVersion,
        }));

    private static (int, string) SessionExpired() => Error(401, "Сессия истекла, войдите заново.");

    private static (int, string) Ok(object body) => (200, JsonSerializer.Serialize(body));

    private static (int, string) Error(int status, string message) =>
        (status, JsonSerializer.Serialize(new { error = message }));
}
