using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LorroFen.Config;

namespace LorroFen.Services.Common
{
    public class RadialMenuConfigService : IRadialMenuConfigService
    {
        private readonly string _configFilePath;
        private RadialMenuConfig _currentConfig;

        public RadialMenuConfigService()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var configDir = Path.Combine(appDataPath, "LorroFen", "Config");
            if (!Directory.Exists(configDir))
            {
                // Creating the folder in the constructor lets SaveConfig write without checking
                // for it.
                Directory.CreateDirectory(configDir);
            }
            _configFilePath = Path.Combine(configDir, "RadialMenuConfig.json");
        }

        public RadialMenuConfig GetConfig()
        {
            // After the first load the in-memory object is returned, so later edits to the file
            // are not seen.
            if (_currentConfig != null)
            {
                return _currentConfig;
            }

            if (File.Exists(_configFilePath))
            {
                try
                {
                    string json = File.ReadAllText(_configFilePath);
                    _currentConfig = JsonSerializer.Deserialize<RadialMenuConfig>(json)
                        ?? new RadialMenuConfig();
                    Migrate(_currentConfig);
                }
                catch
                {
                    // A corrupt file falls back to defaults silently; the next save overwrites it.
                    // This object skips Migrate; it keeps the three empty default presets.
                    _currentConfig = new RadialMenuConfig();
                }
            }
            else
            {
                _currentConfig = new RadialMenuConfig();
            }

            return _currentConfig;
        }

        public void SaveConfig(RadialMenuConfig config)
        {
            // Items — устаревшее поле; сбрасываем его перед сохранением.
            config.Items = null;
            // The cache is updated before writing, so a failed write still leaves the new config
            // in use for this session.
            _currentConfig = config;
            try
            {
                string json = JsonSerializer.Serialize(config, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Поднимает конфиг к текущей схеме. Однократно: старый файл (Items на верхнем
        /// уровне) становится Пресетом 1. Если пресетов вдруг меньше трёх — дополняем
        /// пустыми, чтобы блок выбора пресетов всегда работал.
        /// </summary>
        private static void Migrate(RadialMenuConfig config)
        {
            if (config.Presets == null)
                config.Presets = new List<RadialMenuPreset>();

            // Only when no preset holds items yet, so an old Items list never overwrites existing
            // presets. An old file has no Presets, so it reads back with the three empty defaults.
            if (config.Items != null && config.Items.Count > 0 && config.Presets.TrueForAll(p => p.Items == null || p.Items.Count == 0))
            {
                config.Presets.Clear();
                config.Presets.Add(new RadialMenuPreset { Name = "Пресет 1", Items = config.Items });
                config.Items = null;
            }
            // Example: one migrated preset gets "Пресет 2" and "Пресет 3" appended, giving three.
            while (config.Presets.Count < 3)
                config.Presets.Add(new RadialMenuPreset { Name = $"Пресет {config.Presets.Count + 1}" });

            // Checked after padding, so any index from 0 to Count-1 is valid.
            if (config.ActivePresetIndex < 0 || config.ActivePresetIndex >= config.Presets.Count)
                config.ActivePresetIndex = 0;
        }
    }
}
