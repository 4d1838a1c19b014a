/*
 * Browses Revit Server folders through its admin REST service over plain HTTP. Configure sets the
 * version that picks the server list and the service URL, so it must be called before anything
 * else. GetContents is the single path to the network: it normalizes the path, serves hits from a
 * concurrent cache, and otherwise calls Request and parses the reply. Only successful reads are
 * cached. TryConnect, PrefetchChildren and ScanFolder all build on GetContents, so they share
 * cached folders. ScanFolder walks folders breadth-first. Request blocks on the async HTTP call
 * and converts every failure into a Russian message.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using LorroFen.Core.LinkUpdater;
using LorroFen.Core.RevitServer;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.BIM.LinkUpdater.RevitServer;

/// <summary>
/// Реализует <see cref="IRevitServerBrowser"/> по REST-службе администрирования Revit Server.
/// Серверы берутся из rsn.ini, прочитанное содержимое папок кэшируется.
/// </summary>
public sealed class RevitServerBrowser : IRevitServerBrowser, System.IDisposable
{
    private readonly ILogger<RevitServerBrowser> _logger;
    private readonly HttpClient _http;
    /// <summary>
    /// Keyed by host plus normalized path and compared case-insensitively. It is concurrent because
    /// PrefetchChildren fills it from pool threads while callers read it. No member here removes
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, RsFolderContents> _cache
        = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty until Configure is called. It is appended verbatim to the service name in BuildUrl and
    /// passed to RsnConfigReader.
    /// </summary>
    private string _revitVersion = string.Empty;

    public RevitServerBrowser(ILogger<RevitServerBrowser> logger)
    {
        _logger = logger;
        // RequestTimeout is a static field, so it is initialized before this constructor runs.
        // SendAsync applies the same 90 s through its own token, and whichever limit fires first
        // ends the request.
        _http = new HttpClient { Timeout = RequestTimeout };
    }

    /// <summary>Зафиксировать версию Revit: от неё зависят список серверов и адрес службы.</summary>
    public void Configure(string revitVersion) => _revitVersion = revitVersion ?? string.Empty;

    public IReadOnlyList<RevitServerEntry> GetServers()
    {
        try
        {
            // Any exception from reading the configuration yields an empty list instead of
            // propagating, so the caller simply sees no servers.
            IReadOnlyList<RevitServerEntry> servers = RsnConfigReader.ReadServers(_revitVersion);
            _logger.LogInformation("Серверов Revit Server для версии {Version}: {Count}",
                _revitVersion, servers.Count);
            return servers;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Не удалось прочитать список серверов Revit Server");
            return System.Array.Empty<RevitServerEntry>();
        }
    }

    public bool TryConnect(string host, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(host))
        {
            error = "Сервер не выбран.";
            return false;
        }

        // Connection is tested by reading the root folder. On success the root listing stays
        // cached, so browsing the root next costs no request.
        GetContents(host, string.Empty, out error);
        return error.Length == 0;
    }

    public RsFolderContents GetContents(string host, string folderPath, out string error)
    {
        error = string.Empty;
        string path = RsPath.Normalize(folderPath);
        string key = CacheKey(host, path);

        // A cache hit returns with an empty error string.
        if (_cache.TryGetValue(key, out RsFolderContents cached))
            return cached;

        string json = Request(host, path, out error);
        // A failed read returns empty contents and is not cached, so the next call for this folder
        // goes to the network again.
        if (json == null)
            return new RsFolderContents(path, System.Array.Empty<RsFolderInfo>(),
                System.Array.Empty<RsModelInfo>());

        RsFolderContents contents = RsContentsParser.Parse(json, path);

        // Two threads may fetch the same key at once. The later write simply replaces the earlier
        // one.
        _cache[key] = contents;
        return contents;
    }

    public void PrefetchChildren(string host, string folderPath)
    {
        string path = RsPath.Normalize(folderPath);
        // Fire-and-forget: the caller is not blocked, and failures are only logged at debug level.
        // It warms the cache one level deep, so expanding a child folder later is served from
        // memory.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                RsFolderContents node = GetContents(host, path, out string error);
                // If the parent itself cannot be read, no child requests are made.
                if (error.Length > 0)
                    return;

                foreach (RsFolderInfo child in node.Folders)
                {
                    // Children already cached are skipped, and a child's own read error is
                    // ignored.
                    if (!_cache.ContainsKey(CacheKey(host, child.Path)))
                        _ = GetContents(host, child.Path, out _);
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogDebug(ex, "Предзагрузка каталога '{Path}' не удалась", path);
            }
        });
    }

    public IReadOnlyList<ScannedFile> ScanFolder(string host, string folderPath, bool recursive,
                                                 System.Action<string> progress,
                                                 System.Func<bool> isCancelled,
                                                 out string error)
    {
        error = string.Empty;
        var files = new List<ScannedFile>();

        if (string.IsNullOrWhiteSpace(host))
        {
            error = "Сервер не выбран.";
            return files;
        }

        int failedFolders = 0;
        var pending = new Queue<string>();
        // The queue drives a breadth-first walk starting at the normalized folder.
        pending.Enqueue(RsPath.Normalize(folderPath));

        while (pending.Count > 0)
        {
            // Cancellation is checked once per folder, before its request. Files found so far are
            // returned along with the interruption message.
            if (isCancelled != null && isCancelled())
            {
                error = "Чтение структуры сервера прервано пользователем.";
                break;
            }

            string path = pending.Dequeue();
            // The root folder has an empty path, so the host name is reported instead.
            progress?.Invoke(path.Length == 0 ? host : path);

            RsFolderContents contents = GetContents(host, path, out string folderError);
            if (folderError.Length > 0)
            {
                failedFolders++;
                _logger.LogWarning("Каталог '{Path}' сервера {Host} не прочитан: {Error}",
                    path, host, folderError);
                // A failure is final only when nothing has been found and nothing is left to
                // visit. Example: a single-folder scan that fails returns that folder's error. A
                // root with two models and one unreadable child keeps going, and the failure is
                // summarized at the end.
                if (files.Count == 0 && pending.Count == 0)
                {
                    error = folderError;
                    return files;
                }
                continue;
            }

            foreach (RsModelInfo model in contents.Models)
            {
                // Only names ending in .rvt count. The entry keeps the RSN-form path and the name
                // without its extension.
                if (!model.Name.EndsWith(".rvt", System.StringComparison.OrdinalIgnoreCase))
                    continue;

                files.Add(new ScannedFile(
                    RsPath.ToRsn(host, model.Path),
                    Path.GetFileNameWithoutExtension(model.Name),
                    model.LastModified,
                    model.Size));
            }

            // Without recursion only the starting folder is read.
            if (recursive)
            {
                foreach (RsFolderInfo child in contents.Folders)
                    pending.Enqueue(child.Path);
            }
        }

        // The summary is written only when no cancellation or fatal error is already set. Example:
        // 3 unreadable folders gives "Не удалось прочитать папок: 3. …".
        if (failedFolders > 0 && error.Length == 0)
            error = $"Не удалось прочитать папок: {failedFolders}. Список моделей может быть неполным.";

        _logger.LogInformation("Сервер {Host}, каталог '{Path}': найдено моделей {Count}",
            host, folderPath, files.Count);
        return files;
    }

    /// <summary>
    /// Запрашивает содержимое каталога. При ответе, отличном от 200, или сбое сети
    /// возвращает null и описание причины в <paramref name="error"/>.
    /// </summary>
    private string Request(string host, string path, out string error)
    {
        error = string.Empty;
        string url = BuildUrl(host, path);
        var sw = Stopwatch.StartNew();

        try
        {
            // The async call runs on the thread pool, so blocking here with GetResult does not
            // wait on the caller's synchronization context.
            var outcome = System.Threading.Tasks.Task
                .Run(() => SendAsync(url, RequestTimeout))
                .GetAwaiter().GetResult();

            // Only 200 is success. Any other status, even another 2xx, is reported as an error.
            if (outcome.status == HttpStatusCode.OK)
            {
                _logger.LogDebug("Каталог '{Path}' сервера {Host} прочитан за {Ms} мс",
                    path, host, sw.ElapsedMilliseconds);
                return outcome.json;
            }

            error = DescribeStatus(outcome.status, host, path);
            _logger.LogWarning("Revit Server {Host} ответил {Code} ({Status}) за {Ms} мс: {Url}",
                host, (int)outcome.status, outcome.status, sw.ElapsedMilliseconds, url);
            return null;
        }
        catch (System.Exception ex)
        {
            // GetResult throws the original exception, but an AggregateException is still
            // unwrapped one level before the cause is classified.
            System.Exception inner = Unwrap(ex);
            error = DescribeError(inner, host, sw.Elapsed);
            _logger.LogWarning(inner, "Запрос к Revit Server не удался за {Ms} мс: {Url}",
                sw.ElapsedMilliseconds, url);
            return null;
        }
    }

    /// <summary>
    /// Отправляет GET-запрос; тело ответа читается только при коде 200.
    /// </summary>
    private async System.Threading.Tasks.Task<(HttpStatusCode status, string json)>
        SendAsync(string url, System.TimeSpan timeout)
    {
        // When this token cancels, HttpClient throws TaskCanceledException, which DescribeError
        // turns into the timeout message.
        using var cts = new System.Threading.CancellationTokenSource(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        // Every request carries the Windows user, the machine name and a fresh GUID.
        request.Headers.Add("User-Name", System.Environment.UserName);
        request.Headers.Add("User-Machine-Name", System.Environment.MachineName);
        request.Headers.Add("Operation-GUID", System.Guid.NewGuid().ToString());

        using HttpResponseMessage response = await _http.SendAsync(request, cts.Token)
            .ConfigureAwait(false);
        // Non-200 responses leave the body unread. Request discards the empty string in that case.
        string body = response.StatusCode == HttpStatusCode.OK
            ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
            : string.Empty;

        return (response.StatusCode, body);
    }

    private string BuildUrl(string host, string path)
    {
        string servicePath = RsPath.ToRestSegment(path);

        // Знак «|» в сегменте REST кодируется как %7C.
        servicePath = servicePath.Replace("|", "%7C");

        return "http://" + host.Trim() + "/RevitServerAdminRESTService" + _revitVersion +
               "/AdminRESTService.svc/" + servicePath + "/contents";
    }

    /// <summary>
    /// The NUL separator keeps ("ab","c") and ("a","bc") from sharing a key.
    /// </summary>
    private static string CacheKey(string host, string path) => host + "\0" + path;

    private static System.Exception Unwrap(System.Exception ex)
    {
        // Unwraps only one level, and only when an inner exception exists. Otherwise the exception
        // itself is returned.
        return ex is System.AggregateException aggregate && ex.InnerException != null
            ? aggregate.InnerException
            : ex;
    }

    private static T FindInner<T>(System.Exception ex) where T : System.Exception
    {
        // Starts at the exception itself and follows InnerException links, returning the first
        // exception of type T, or null.
        for (System.Exception current = ex; current != null; current = current.InnerException)
        {
            if (current is T match)
                return match;
        }

        return null;
    }

    private static string DescribeStatus(HttpStatusCode status, string host, string path)
    {
        switch (status)
        {
            // A 404 on the empty root path means the versioned service itself is missing. On any
            // other path it means the folder is missing.
            case HttpStatusCode.NotFound:
                return path.Length == 0
                    ? $"Служба администрирования Revit Server на {host} не найдена (404). " +
                      "Проверьте, что версия сервера совпадает с версией Revit."
                    : $"Папка «{path}» на сервере {host} не найдена (404). Проверьте путь.";
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                return $"Сервер {host} отказал в доступе ({(int)status}). " +
                       $"У учётной записи {System.Environment.UserName} нет прав на чтение структуры сервера.";
            case HttpStatusCode.BadRequest:
                return $"Сервер {host} не принял запрос (400). Вероятно, путь содержит недопустимые символы.";
            default:
                return $"Сервер {host} ответил кодом {(int)status} ({status}).";
        }
    }

    private static string DescribeError(System.Exception ex, string host, System.TimeSpan elapsed)
    {
        // Timeout is tested before network causes. TaskCanceledException derives from
        // OperationCanceledException, so either form maps here.
        if (ex is System.Threading.Tasks.TaskCanceledException or System.OperationCanceledException)
            return TimeoutMessage(host, elapsed);

        // HttpClient wraps socket failures, so the whole inner chain is searched rather than only
        // the top exception.
        if (FindInner<SocketException>(ex) is { } socket)
            return DescribeSocket(socket, host);

        // An IOException anywhere in the chain is reported as a dropped connection, the same text
        // as a socket reset.
        if (FindInner<IOException>(ex) != null)
            return ResetMessage(host);

        return $"Ошибка обращения к серверу {host}: {ex.Message}";
    }

    private static string DescribeSocket(SocketException ex, string host)
    {
        switch (ex.SocketErrorCode)
        {
            // Name-resolution failures point to rsn.ini, DNS or VPN.
            case SocketError.HostNotFound:
            case SocketError.NoData:
                return $"Имя сервера {host} не разрешается в адрес. Проверьте запись в " +
                       "rsn.ini, DNS и VPN.";
            case SocketError.ConnectionRefused:
                return $"Сервер {host} отклонил подключение: порт закрыт или служба " +
                       "Revit Server остановлена.";
            // Aborted and reset sockets share the message used for IOException.
            case SocketError.ConnectionAborted:
            case SocketError.ConnectionReset:
                return ResetMessage(host);
            // Route failures and socket timeouts share one unreachable message, separate from the
            // token-based timeout text.
            case SocketError.NetworkUnreachable:
            case SocketError.TimedOut:
            case SocketError.HostUnreachable:
                return $"Сервер {host} недоступен по сети. Проверьте подключение и VPN.";
            default:
                return $"Сеть недоступна для {host}: {ex.SocketErrorCode} ({ex.Message})";
        }
    }

    private static string ResetMessage(string host)
        => $"Сервер {host} разорвал соединение: подключение проходит, но по этому адресу " +
           "отвечает не веб-служба администрирования Revit Server. Обычно так бывает, " +
           "когда через VPN проброшен порт не на веб-службу сервера (по умолчанию 80). " +
           "Revit при этом может открывать модели — он обращается к серверу иначе.";

    /// <summary>
    /// Elapsed time is rounded to whole seconds, for example 90.4 s shows as "90".
    /// </summary>
    private static string TimeoutMessage(string host, System.TimeSpan elapsed)
        => $"Сервер {host} не ответил за {elapsed.TotalSeconds:0} с. Проверьте подключение и VPN.";

    /// <summary>
    /// Disposes the HttpClient. Later requests then throw, and Request reports them as errors.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// One limit of 90 seconds serves both HttpClient.Timeout and the per-request cancellation
    /// token.
    /// </summary>
    private static readonly System.TimeSpan RequestTimeout = System.TimeSpan.FromSeconds(90);
}
