// Stands in for the AI chat service behind the standard editor's «Ответ ИИ» window (an
// OpenAI-style POST /v1/chat/completions with a Bearer key). It does not call any model: it reads
// the EIR text of the user message and drafts a "LorroFen.Standard" JSON from what the text
// states (quoted parameter names, worksets, view-name templates), answered in a ```json block.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LorroFen.Stubs.AiService;

public sealed class AiServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Starts on loopback; port 0 takes a free port.</summary>
    public AiServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public string Url { get; }

    /// <summary>How many completions were answered.</summary>
    public int Requests { get; private set; }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Handle(ctx); }
            catch (Exception ex) { Reply(ctx, 500, new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message } }); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url?.AbsolutePath.TrimEnd('/') != "/v1/chat/completions")
        {
            Reply(ctx, 404, new JsonObject { ["error"] = new JsonObject { ["message"] = "not found" } });
            return;
        }
        string auth = ctx.Request.Headers["Authorization"] ?? "";
        // Any non-empty Bearer key is accepted; OpenAI checks the key and answers 401 for an
        // unknown one.
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Length <= 7)
        {
            Reply(ctx, 401, new JsonObject { ["error"] = new JsonObject { ["message"] = "invalid api key" } });
            return;
        }
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd());
        string user = string.Join("\n", (body?["messages"] as JsonArray ?? new JsonArray())
            .Where(m => (string?)m?["role"] == "user").Select(m => (string?)m?["content"] ?? ""));
        Requests++;
        string answer = "Черновик стандарта по тексту:\n```json\n" + Draft(user).ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n```";
        // The reply lacks the id, created, model and usage fields that OpenAI's chat completions
        // carry, and the requested model is ignored.
        Reply(ctx, 200, new JsonObject
        {
            ["object"] = "chat.completion",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                ["finish_reason"] = "stop"
            })
        });
    }

    private static readonly Regex Quoted = new("[«\"]([^»\"]+)[»\"]", RegexOptions.Compiled);

    private static readonly (string Word, string Category)[] CategoryWords =
    {
        ("труб", "OST_PipeCurves"), ("воздуховод", "OST_DuctCurves"), ("оборудован", "OST_MechanicalEquipment"),
        ("лотк", "OST_CableTray"), ("арматур", "OST_PipeAccessory"), ("изоляц", "OST_PipeInsulations"),
    };

    /// <summary>Reads the requirement sentences of the text into checks of a standard.</summary>
    public static JsonObject Draft(string text)
    {
        var sentences = Regex.Split(text ?? "", @"(?<=[.;!?])\s+|\n+").Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var rows = new JsonArray();
        var info = new JsonArray();
        var worksets = new JsonArray();
        var checks = new JsonArray();
        foreach (string s in sentences)
        {
            string lower = s.ToLowerInvariant();
            var names = Quoted.Matches(s).Select(m => m.Groups[1].Value.Trim()).Where(n => n.Length > 0).ToList();
            if (names.Count == 0) continue;
            if (lower.Contains("рабоч") && lower.Contains("набор"))
            {
                names.ForEach(n => worksets.Add(n));
            }
            else if (lower.Contains("сведени") && lower.Contains("проект"))
            {
                names.ForEach(n => info.Add(n));
            }
            else if (lower.Contains("имен") && lower.Contains("вид") && names.Any(n => n.Contains('{')))
            {
                checks.Add(new JsonObject
                {
                    ["id"] = "name" + (checks.Count > 0 ? "." + (checks.Count + 1) : ""),
                    ["type"] = "name", ["title"] = "Имена видов", ["severity"] = "warning",
                    ["target"] = "views", ["pattern"] = names.First(n => n.Contains('{'))
                });
            }
            else if (lower.Contains("параметр"))
            {
                var cats = CategoryWords.Where(c => lower.Contains(c.Word)).Select(c => c.Category).ToList();
                foreach (string n in names)
                {
                    var row = new JsonObject { ["categories"] = new JsonArray(cats.Select(c => (JsonNode)c).ToArray()), ["parameter"] = n };
                    rows.Add(row);
                }
            }
        }
        if (rows.Count > 0)
            checks.Add(new JsonObject { ["id"] = "requiredParameters", ["type"] = "requiredParameters", ["title"] = "Обязательные параметры", ["severity"] = "error", ["rows"] = rows });
        if (worksets.Count > 0)
            checks.Add(new JsonObject { ["id"] = "worksets", ["type"] = "worksets", ["title"] = "Рабочие наборы", ["severity"] = "warning", ["requiredWorksets"] = worksets });
        if (info.Count > 0)
            checks.Add(new JsonObject { ["id"] = "projectSettings", ["type"] = "projectSettings", ["title"] = "Сведения о проекте", ["severity"] = "warning", ["projectInfo"] = info });
        return new JsonObject
        {
            ["format"] = "LorroFen.Standard",
            ["version"] = 1,
            ["name"] = sentences.FirstOrDefault() ?? "",
            ["groups"] = new JsonArray(new JsonObject { ["title"] = "Требования EIR", ["checks"] = checks })
        };
    }

    private static void Reply(HttpListenerContext ctx, int status, JsonNode body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
