using System;
using System.IO;
using System.Text.Json;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Адреса сервера входа и лицензий и changelog, как JSON в %AppData%\LorroFen\server.json.
    /// Встроенного адреса нет: без файла запросы уходят в никуда и считаются «нет сети».
    /// </summary>
    public class ServerSettings
    {
        /// <summary>Основной сервер входа и лицензий, например http://127.0.0.1:5057.</summary>
        public string ApiUrl { get; set; }

        /// <summary>Резервный сервер; спрашивается, когда основной не ответил или ответил 5xx.</summary>
        public string ReserveApiUrl { get; set; }

        /// <summary>Адрес changelog (JSON в виде <see cref="ChangelogInfo"/>).</summary>
        public string ChangelogUrl { get; set; }

        /// <summary>
        /// The path is worked out on each call, so a file written after start is still found.
        /// </summary>
        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorroFen", "server.json");

        /// <summary>Returns saved settings, or empty ones if none saved yet / the file is unreadable.</summary>
        public static ServerSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var saved = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(FilePath));
                    if (saved != null) return saved;
                }
            }
            catch (Exception)
            {
                // An unreadable file counts as no server configured.
            }

            return new ServerSettings();
        }

        public static void Save(ServerSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
