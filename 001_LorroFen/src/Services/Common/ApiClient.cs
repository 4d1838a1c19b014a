using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// JSON-запросы к серверу входа и лицензий. Адрес — из <see cref="ServerSettings"/>; если основной
    /// сервер не ответил или ответил 5xx, запрос повторяется на резервном. Безопасен для пула потоков.
    /// </summary>
    public class ApiClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// POST тела как JSON (имена полей — как в анонимном объекте). Data — разобранное тело ответа,
        /// также при ошибке: ответ о согласии несёт в нём версию и ссылки. StatusCode 0 — ответа не было.
        /// </summary>
        /// <param name="reserve">null — основной, при неудаче резервный; false — только основной;
        /// true — только резервный (код сброса пароля действует лишь на выдавшем его сервере).</param>
        public async Task<ApiResponse<T>> PostAsync<T>(string relativePath, object body, bool? reserve = null)
        {
            var settings = ServerSettings.Load();
            if (reserve != true)
            {
                var main = await SendAsync<T>(settings.ApiUrl, relativePath, body).ConfigureAwait(false);
                // Only a missing answer or a server fault goes to the reserve; a 4xx is the server's
                // real answer.
                bool unreachable = main.StatusCode == 0 || main.StatusCode >= 500;
                if (reserve == false || !unreachable || string.IsNullOrWhiteSpace(settings.ReserveApiUrl))
                    return main;
            }

            var fromReserve = await SendAsync<T>(settings.ReserveApiUrl, relativePath, body).ConfigureAwait(false);
            fromReserve.FromReserve = true;
            return fromReserve;
        }

        private static async Task<ApiResponse<T>> SendAsync<T>(string baseUrl, string relativePath, object body)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)
                || !Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + relativePath, UriKind.Absolute, out var uri))
            {
                return new ApiResponse<T> { StatusCode = 0, ErrorMessage = "Адрес сервера не задан (" + ServerSettings.FilePath + ")." };
            }

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                {
                    request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                    request.Headers.UserAgent.TryParseAdd(ClientInfo.UserAgent());

                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var result = new ApiResponse<T>
                        {
                            StatusCode = (int)response.StatusCode,
                            Success = response.IsSuccessStatusCode,
                            Data = ReadData<T>(text),
                        };
                        if (!result.Success)
                            result.ErrorMessage = ReadError(text) ?? "Ошибка сервера (HTTP " + result.StatusCode + ").";
                        else if (result.Data == null)
                        {
                            result.Success = false;
                            result.ErrorMessage = "Сервер вернул пустой или неверный ответ.";
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new ApiResponse<T> { StatusCode = 0, ErrorMessage = "Нет связи с сервером: " + ex.Message };
            }
        }

        private static T ReadData<T>(string text)
        {
            try
            {
                return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        /// <summary>
        /// The server's "error" field (a message or a code such as consent_required), else its
        /// "message" field.
        /// </summary>
        private static string ReadError(string text)
        {
            try
            {
                using (var doc = JsonDocument.Parse(text))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                    foreach (var name in new[] { "error", "message" })
                    {
                        if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                            return value.GetString();
                    }
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }
    }
}
