using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Changelog плагина (последняя версия, история, ссылки на установщики) по адресу
    /// <see cref="ServerSettings.ChangelogUrl"/>. Любое исключение вызывающие считают «нет сети».
    /// </summary>
    public class ChangelogService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public async Task<ChangelogInfo> GetChangelogAsync()
        {
            var url = ChangelogUri();
            var text = await Http.GetStringAsync(url).ConfigureAwait(false);
            return JsonSerializer.Deserialize<ChangelogInfo>(text);
        }

        /// <summary>
        /// Конечный адрес загрузки: относительная ссылка берётся от адреса changelog, перенаправления
        /// проходятся. Если сервер не ответил, возвращается сама ссылка.
        /// </summary>
        public static async Task<string> ResolveDownloadUrlAsync(string url)
        {
            var absolute = new Uri(ChangelogUri(), url);
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Head, absolute))
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    return (response.RequestMessage?.RequestUri ?? absolute).ToString();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return absolute.ToString();
            }
        }

        private static Uri ChangelogUri()
        {
            var url = ServerSettings.Load().ChangelogUrl;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
                throw new InvalidOperationException("Адрес changelog не задан (" + ServerSettings.FilePath + ").");
            return uri;
        }
    }
}
