/*
 * Keeps the AI service address, model and key in a JSON file, and sends one chat-completions
 * request built from a system instruction and a user text. AiSettings.FilePath points at the
 * AppData file unless PathOverride is set, and Load and Save both use it. AskAsync posts to the
 * address in the settings, using the key it is given as the bearer token. It returns the text of
 * the first choice, or throws InvalidOperationException when the address is empty, the status is
 * not a success or the reply has no text.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace LorroFen.Services.BIM.Standards
{
    /// <summary>
    /// Настройки сервиса ИИ для «стандарта из EIR»: адрес, модель и сохранённый ключ,
    /// JSON в %AppData%\LorroFen\ai.json. Встроенного адреса нет.
    /// </summary>
    public sealed class AiSettings
    {
        /// <summary>Адрес сервиса, например http://127.0.0.1:5060/.</summary>
        public string Url { get; set; } = "";
        public string Model { get; set; } = "";
        public string Key { get; set; } = "";

        /// <summary>
        /// When this is non-empty it replaces the AppData path for both Load and Save through
        /// FilePath.
        /// </summary>
        internal static string PathOverride { get; set; } = "";

        public static string FilePath => PathOverride.Length > 0 ? PathOverride
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "ai.json");

        /// <summary>
        /// A new empty settings object is returned when the file is missing or cannot be read or
        /// parsed, and also when its JSON is the literal null.
        /// </summary>
        public static AiSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(FilePath)) ?? new AiSettings();
            }
            catch (Exception)
            {
                // Нечитаемый файл — как будто настроек нет.
            }
            return new AiSettings();
        }

        public void Save()
        {
            // The folder is created first because File.WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>Запрос к сервису ИИ в виде chat completions: системная инструкция и текст пользователя.</summary>
    public static class AiStandardClient
    {
        /// <summary>
        /// All calls share this one client, and a call that runs past five minutes is cancelled
        /// with a timeout.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        public static async Task<string> AskAsync(AiSettings settings, string key, string system, string user, CancellationToken ct)
        {
            // Checked before any request, so an unset address fails with a message naming the
            // settings file to edit.
            if (string.IsNullOrWhiteSpace(settings.Url))
                throw new InvalidOperationException("Не задан адрес сервиса ИИ (" + AiSettings.FilePath + ")");
            var body = new JsonObject
            {
                ["model"] = settings.Model,
                ["messages"] = new JsonArray(
                    new JsonObject { ["role"] = "system", ["content"] = system },
                    new JsonObject { ["role"] = "user", ["content"] = user })
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(settings.Url), "v1/chat/completions"))
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            // The key comes from the key parameter, not from settings.Key.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so that an error reply can be searched for
            // its message.
            string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Takes the "error.message" field of a JSON error body when there is one, else the
                // HTTP reason phrase.
                string reason = TryParse(text)?["error"]?["message"]?.GetValue<string>() ?? response.ReasonPhrase;
                throw new InvalidOperationException($"Сервис ИИ ответил {(int)response.StatusCode}: {reason}");
            }
            // Returns choices[0].message.content; a body that is not JSON or lacks any step of
            // this path ends in the exception below.
            return TryParse(text)?["choices"]?[0]?["message"]?["content"]?.GetValue<string>()
                ?? throw new InvalidOperationException("В ответе сервиса ИИ нет текста");
        }

        /// <summary>
        /// Returns null instead of throwing for text that is not JSON, so the null-conditional
        /// chains in AskAsync fall through to their fallbacks.
        /// </summary>
        static JsonNode TryParse(string text)
        {
            try { return JsonNode.Parse(text); }
            catch (JsonException) { return null; }
        }
    }
}
