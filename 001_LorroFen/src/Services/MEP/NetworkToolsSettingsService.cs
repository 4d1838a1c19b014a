using System;
using System.IO;
using System.Text.Json;
using LorroFen.Models.MEP;

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// Persists <see cref="NetworkToolsSettings"/> as JSON under %AppData%\LorroFen\.
    /// </summary>
    public static class NetworkToolsSettingsService
    {
        /// <summary>
        /// The settings file lives in the roaming application data folder, under a LorroFen
        /// subfolder.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorroFen", "network_tools.json");

        /// <summary>Returns saved settings, or defaults if none saved yet / the saved file is unreadable.</summary>
        public static NetworkToolsSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file containing JSON null deserialises to null, and defaults are returned
                    // in that case too.
                    var saved = JsonSerializer.Deserialize<NetworkToolsSettings>(File.ReadAllText(FilePath));
                    if (saved != null) return saved;
                }
            }
            catch (Exception)
            {
                // Fall through to defaults rather than block the tool on a corrupt settings file.
            }

            return new NetworkToolsSettings();
        }

        public static void Save(NetworkToolsSettings settings)
        {
            // The folder is created on the first save; failures here propagate to the caller,
            // unlike Load, which falls back to defaults.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
