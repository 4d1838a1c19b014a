// Stand-in for the Revit Server admin REST service (RevitServerAdminRESTService{version}), the part the
// link updater's server browser calls: GET /RevitServerAdminRESTService{version}/AdminRESTService.svc/
// {folder}/contents, where {folder} is "|" for the root or "A|B" for the folder A/B ("|" may come as
// %7C). It serves a folder tree of this machine: a sub-folder is a server folder, a *.rvt file (or a
// folder named *.rvt, as the server stores them) is a model. Answer:
//   {"Path":"A|B","Folders":[{"Name":..}],"Models":[{"Name":..,"Size":..,"DateModified":"2024-05-01T10:00:00"}]}
// A request without the User-Name, User-Machine-Name and Operation-GUID headers is refused (400), a
// missing folder or another version's service path answers 404. It listens on loopback only.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LorroFen.Stubs.RevitServer;

public sealed class RevitServerStub : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Serves <paramref name="root"/> as the server's root folder for the given Revit version; port 0 takes a free port.</summary>
    public RevitServerStub(string root, string version, int port = 0)
    {
        Root = Path.GetFullPath(root);
        Version = version;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Host = $"127.0.0.1:{port}";
        _listener.Prefixes.Add($"http://{Host}/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public string Root { get; }

    public string Version { get; }

    /// <summary>Host and port as rsn.ini lists a server, e.g. 127.0.0.1:5060.</summary>
    public string Host { get; }

    /// <summary>How many folder listings were asked for.</summary>
    public int Requests { get; private set; }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Handle(ctx); }
            catch (Exception ex) { Reply(ctx, 500, JsonSerializer.Serialize(new { Message = ex.Message })); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        string prefix = $"/RevitServerAdminRESTService{Version}/AdminRESTService.svc/";
        string raw = (ctx.Request.RawUrl ?? "").Split('?')[0];
        if (ctx.Request.HttpMethod != "GET" || !raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !raw.EndsWith("/contents", StringComparison.OrdinalIgnoreCase))
        {
            Reply(ctx, 404, "");
            return;
        }
        if (new[] { "User-Name", "User-Machine-Name", "Operation-GUID" }.Any(h => string.IsNullOrEmpty(ctx.Request.Headers[h])))
        {
            Reply(ctx, 400, "");
            return;
        }
        string segment = Uri.UnescapeDataString(raw.Substring(prefix.Length, raw.Length - prefix.Length - "/contents".Length));
        string[] parts = segment.Split('|', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or ".." || p.IndexOfAny(['/', '\\']) >= 0))
        {
            Reply(ctx, 400, "");
            return;
        }
        string folder = Path.Combine(new[] { Root }.Concat(parts).ToArray());
        if (!Directory.Exists(folder) || IsModel(folder))
        {
            Reply(ctx, 404, "");
            return;
        }
        Requests++;
        var folders = Directory.GetDirectories(folder).Where(d => !IsModel(d)).Select(d => new { Name = Path.GetFileName(d) });
        var models = Directory.GetFileSystemEntries(folder).Where(IsModel).Select(m => new
        {
            Name = Path.GetFileName(m),
            Size = File.Exists(m) ? new FileInfo(m).Length : Directory.EnumerateFiles(m, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length),
            DateModified = (File.Exists(m) ? File.GetLastWriteTime(m) : Directory.GetLastWriteTime(m)).ToString("yyyy-MM-ddTHH:mm:ss"),
        });
        Reply(ctx, 200, JsonSerializer.Serialize(new
        {
            Path = parts.Length == 0 ? "|" : string.Join("|", parts),
            Folders = folders.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase),
            Models = models.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase),
        }));
    }

    private static bool IsModel(string path) => path.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase);

    private static void Reply(HttpListenerContext ctx, int status, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
