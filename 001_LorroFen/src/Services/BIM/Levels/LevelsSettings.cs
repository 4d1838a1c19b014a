using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LorroFen.Services.BIM.Levels
{
    /// <summary>
    /// Настройки окна «Создать уровни».
    /// </summary>
    public sealed class LevelsSettings
    {
        public bool PinLevels { get; set; }

        /// <summary>Рабочий набор новых уровней; пусто — как у уровня в связи или активный.</summary>
        public string DefaultWorkset { get; set; } = string.Empty;

        public bool BuildingStoryByDefault { get; set; } = true;

        /// <summary>Связь, выбранная в прошлый раз (заголовок её документа).</summary>
        public string LastLinkTitle { get; set; } = string.Empty;

        /// <summary>Скрытые столбцы по ключу вкладки («create», «copy»).</summary>
        public Dictionary<string, List<string>> HiddenColumns { get; set; } = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// Настройки уровней в «%AppData%\LorroFen\levels.json».
    /// </summary>
    public sealed class LevelsSettingsService : ILevelsSettingsService
    {
        private readonly string _filePath;

        public LevelsSettingsService()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
            Directory.CreateDirectory(root);
            _filePath = Path.Combine(root, "levels.json");
        }

        public LevelsSettings Load()
        {
            if (!File.Exists(_filePath))
                return new LevelsSettings();

            try
            {
                LevelsSettings settings = JsonSerializer.Deserialize<LevelsSettings>(File.ReadAllText(_filePath)) ?? new LevelsSettings();
                // Файл без словаря столбцов даёт null, а вкладки читают его без проверки.
                settings.HiddenColumns ??= new Dictionary<string, List<string>>();
                return settings;
            }
            catch (Exception)
            {
                return new LevelsSettings();
            }
        }

        public void Save(LevelsSettings settings)
        {
            try
            {
                File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception)
            {
            }
        }
    }
}
