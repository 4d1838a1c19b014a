/*
 * Stores a per-model list of R0Item as an indented JSON file under the user's application data
 * folder. The constructor fixes the path once, and LoadSettings and SaveSettings read or overwrite
 * that whole file. Failures become an empty list or an error message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LorroFen.Models.HeatLoss;

namespace LorroFen.Core.HeatLoss
{
    public class R0Manager
    {
        private readonly string _settingsPath;

        public R0Manager(string modelTitle)
        {
            // Папка настроек в AppData пользователя
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorroFen", "HeatLoss");

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Имя файла по модели
            string safeName = string.Join("_", modelTitle.Split(Path.GetInvalidFileNameChars()));
            // Invalid file-name characters become underscores, so a title like A/B maps to
            // R0Settings_A_B.json; modelTitle must not be null.
            _settingsPath = Path.Combine(dir, $"R0Settings_{safeName}.json");
        }

        public List<R0Item> LoadSettings()
        {
            if (!File.Exists(_settingsPath)) return new List<R0Item>();
            try
            {
                string json = File.ReadAllText(_settingsPath);
                // A null JSON payload also yields an empty list, and any read or parse error is
                // swallowed the same way.
                return JsonSerializer.Deserialize<List<R0Item>>(json) ?? new List<R0Item>();
            }
            catch
            {
                return new List<R0Item>();
            }
        }

        /// <summary>
        /// Returns null on success, otherwise a message for the caller to show.
        /// </summary>
        public string? SaveSettings(IEnumerable<R0Item> items)
        {
            try
            {
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(items, opts);
                File.WriteAllText(_settingsPath, json);
                return null;
            }
            catch (Exception ex)
            {
                return $"Не удалось сохранить настройки R0: {ex.Message}";
            }
        }
    }
}
