using System;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using LorroFen.Services.Common;
using LorroFen.Models.GALVODOR.AutoTag;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// Хранит и загружает конфигурацию авторасстановки марок. Проектное хранилище
    /// конфигурации — свойства документа Revit, общие для всех ПК.
    /// JSON-файл в AppData\LorroFen хранит локальную копию конфигурации и
    /// множественный список, который принадлежит компьютеру.
    /// </summary>
    public class AutoTagConfigService : IAutoTagConfigService
    {
        /// <summary>Стабильный GUID схемы и поля основной конфигурации (настройки категорий).</summary>
        private static readonly Guid SchemaGuid = new("3f9a6c21-8d4e-4b7a-a215-6c0e9d3b7f48");

        /// <summary>
        /// Changing SchemaGuid or Field makes settings already stored in projects unreadable.
        /// </summary>
        private const string SchemaName = "LorroFenAutoTagSettings";
        private const string Documentation = "LorroFen: настройки «Авторасстановки марок» (JSON)";
        private const string Field = "Settings";
        private const string What = "настройки «Авторасстановки марок»";
        private const string TransactionName = "LorroFen: настройки «Авторасстановки марок»";

        private static readonly JsonSerializerOptions ReadOptions =
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private static readonly JsonSerializerOptions WriteOptions =
            new JsonSerializerOptions { WriteIndented = true };

        private readonly string _configFolderPath;
        private readonly string _configFilePath;

        /// <summary>
        /// This uses the roaming per-user AppData folder, so the file is per user, not shared
        /// across the machine.
        /// </summary>
        public AutoTagConfigService()
        {
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _configFolderPath = Path.Combine(commonAppData, "LorroFen", "GALVODOR", "AutoTag");
            _configFilePath = Path.Combine(_configFolderPath, "config.json");
        }

        /// <summary>
        /// Загружает последнюю сохраненную во внешнем JSON-файле конфигурацию без
        /// выполнения каких-либо действий с документом Revit или изменения его состояния.
        /// </summary>
        public AutoTagConfig LoadConfig()
        {
            // A missing, unreadable or invalid file gives default settings, so a bad file never
            // stops loading.
            if (!File.Exists(_configFilePath))
                return new AutoTagConfig();

            try
            {
                return Parse(File.ReadAllText(_configFilePath)) ?? new AutoTagConfig();
            }
            catch
            {
                return new AutoTagConfig();
            }
        }

        /// <summary>
        /// Сохраняет конфигурацию во внешний JSON-файл без изменения состояния
        /// документа Revit.
        /// </summary>
        public void SaveConfig(AutoTagConfig config)
        {
            if (!Directory.Exists(_configFolderPath))
                Directory.CreateDirectory(_configFolderPath);

            File.WriteAllText(_configFilePath, JsonSerializer.Serialize(config, WriteOptions));
        }

        /// <summary>
        /// Загружает конфигурацию: основной набор читается из свойств документа Revit,
        /// а множественный список — из файла. При отсутствии общего набора возвращается
        /// конфигурация файла.
        /// </summary>
        public AutoTagConfig Load(Document doc)
        {
            // The file is always read first, because its MergeMultiple list overrides the
            // project's copy even when the project holds the settings.
            AutoTagConfig fileConfig = LoadConfig();
            string maker = ProjectInfoStorage.Read(doc, SchemaGuid, Field);
            // Empty or invalid project JSON falls back to the whole file configuration.
            if (string.IsNullOrWhiteSpace(maker))
                return fileConfig;

            AutoTagConfig config = Parse(maker);
            if (config == null)
                return fileConfig;
            config.MergeMultiple = fileConfig.MergeMultiple;
            return config;
        }

        /// <summary>В каком хранилище лежит конфигурация конкретного проекта.</summary>
        public AutoTagSettingsStorage StorageOf(Document doc)
        {
            // An empty string written by Save marks Local. A null read, meaning nothing was ever
            // stored, counts as Project here, although Load then uses the file.
            return ProjectInfoStorage.Read(doc, SchemaGuid, Field)?.Length == 0
                ? AutoTagSettingsStorage.Local
                : AutoTagSettingsStorage.Project;
        }

        /// <summary>
        /// Сохраняет конфигурацию в файл и в выбранное хранилище. Проектное хранилище
        /// пишет свойства документа; локальное очищает их в документе и использует
        /// файл AppData\LorroFen.
        /// </summary>
        public void Save(Document doc, AutoTagConfig config, AutoTagSettingsStorage storage)
        {
            // Множественный список принадлежит компьютеру: не затирать его значением чужого проекта.
            config.MergeMultiple = LoadConfig().MergeMultiple;

            // Файл хранит множественный список и локальную копию конфигурации.
            SaveConfig(config);

            string text = JsonSerializer.Serialize(config, WriteOptions);
            if (storage == AutoTagSettingsStorage.Project)
            {
                // Writing only when the text differs avoids opening a transaction and changing the
                // document when nothing changed.
                if (ProjectInfoStorage.Read(doc, SchemaGuid, Field) != text)
                    ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, Documentation,
                        Field, text, TransactionName, What);
                return;
            }

            string existing = ProjectInfoStorage.Read(doc, SchemaGuid, Field);
            // Writes an empty marker when nothing is stored or the value is non-empty, so
            // StorageOf then reports Local; an existing empty marker is left as is.
            if (existing == null || existing.Length > 0)
                ProjectInfoStorage.Write(doc, SchemaGuid, SchemaName, Documentation,
                    Field, string.Empty, TransactionName, What);
        }

        /// <summary>
        /// Returns null on invalid JSON so callers can choose their own fallback.
        /// </summary>
        private static AutoTagConfig Parse(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<AutoTagConfig>(json, ReadOptions);
            }
            catch
            {
                return null;
            }
        }
    }
}
