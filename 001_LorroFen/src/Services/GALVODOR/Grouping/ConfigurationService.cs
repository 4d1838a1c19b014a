using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using LorroFen.Models.GALVODOR.Grouping;

namespace LorroFen.Services.GALVODOR.Grouping
{
    /// <summary>
    /// Сервис для загрузки и сохранения конфигурации правил группировки.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Путь к папке с конфигурационными файлами в AppData текущего пользователя.
        /// </summary>
        private readonly string _configFolderPath;

        /// <summary>
        /// Путь к JSON-файлу с конфигурацией правил группировки.
        /// </summary>
        private readonly string _configFilePath;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ConfigurationService"/>.
        /// </summary>
        public ConfigurationService()
        {
            // Инициализация пути к папке с конфигурационными файлами в AppData текущего пользователя
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _configFolderPath = Path.Combine(appDataPath, "LorroFen", "GALVODOR", "Grouping");
            _configFilePath = Path.Combine(_configFolderPath, "config.json");
            
            // НЕ создаем папку автоматически в конструкторе
            // Папка будет создана при первом вызове SaveConfig()
        }

        /// <summary>
        /// Загружает конфигурацию правил группировки из файла.
        /// </summary>
        /// <returns>Конфигурация правил группировки.</returns>
        public GroupingRulesConfig GetConfig()
        {
            // No user file means the bundled default, not an empty config.
            if (!File.Exists(_configFilePath))
            {
                return GetDefaultConfig();
            }

            try
            {
                string json = File.ReadAllText(_configFilePath);
                // Case-insensitive names let hand-edited files with other casing load.
                JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
                GroupingRulesConfig deserializedConfig = JsonSerializer.Deserialize<GroupingRulesConfig>(json, options);
                return deserializedConfig ?? GetDefaultConfig();
            }
            catch
            {
                // Any unreadable or invalid file falls back to the defaults silently, and the
                // broken file stays until the next save.
                return GetDefaultConfig();
            }
        }

        /// <summary>
        /// Загружает конфигурацию правил группировки по умолчанию из файла GroupingRules.json рядом со сборкой.
        /// Если файл не найден, возвращает базовую конфигурацию.
        /// </summary>
        /// <returns>Конфигурация правил группировки по умолчанию.</returns>
        public GroupingRulesConfig GetDefaultConfig()
        {
            try
            {
                // Defaults come from GroupingRules.json next to the assembly; if it is missing or
                // invalid, the built-in CreateDefault is used.
                string configFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                string defaultConfigPath = Path.Combine(configFolder, "GroupingRules.json");

                if (File.Exists(defaultConfigPath))
                {
                    string json = File.ReadAllText(defaultConfigPath);
                    JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
                    GroupingRulesConfig deserializedConfig = JsonSerializer.Deserialize<GroupingRulesConfig>(json, options);
                    return deserializedConfig ?? GroupingRulesConfig.CreateDefault();
                }
            }
            catch
            {
                // Если не удалось загрузить файл, возвращаем базовую конфигурацию
            }

            return GroupingRulesConfig.CreateDefault();
        }

        /// <summary>
        /// Сохраняет конфигурацию правил группировки в файл.
        /// </summary>
        /// <param name="config">Конфигурация правил группировки для сохранения.</param>
        public void SaveConfig(GroupingRulesConfig config)
        {
            // The folder is created only here, so GetConfig never creates it.
            if (!Directory.Exists(_configFolderPath))
            {
                Directory.CreateDirectory(_configFolderPath);
            }

            // Written without case options; reading ignores case, so property casing does not
            // matter.
            JsonSerializerOptions options = new() { WriteIndented = true };
            string json = JsonSerializer.Serialize(config, options);
            File.WriteAllText(_configFilePath, json);
        }
    }
}
