using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using LorroFen.Config;
using LorroFen.Services.Common;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Элемент команды Revit.
    /// </summary>
    public class RevitCommandItem
    {
        /// <summary>
        /// Техническое имя команды.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        
        /// <summary>
        /// Отображаемый текст.
        /// </summary>
        public string Text { get; set; } = string.Empty;
        
        /// <summary>
        /// Подсказка.
        /// </summary>
        public string ToolTip { get; set; } = string.Empty;
        
        /// <summary>
        /// Идентификатор команды.
        /// </summary>
        public string CommandId { get; set; } = string.Empty;
        
        /// <summary>
        /// Иконка в формате Base64.
        /// </summary>
        public string IconBase64 { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Группа команд в панели.
    /// </summary>
    public class RevitCommandGroup
    {
        /// <summary>
        /// Название вкладки.
        /// </summary>
        public string TabName { get; set; } = string.Empty;
        
        /// <summary>
        /// Название панели.
        /// </summary>
        public string PanelName { get; set; } = string.Empty;
        
        /// <summary>
        /// Список команд.
        /// </summary>
        public List<RevitCommandItem> Commands { get; set; } = new List<RevitCommandItem>();
    }
    
    /// <summary>
    /// Группа команд в вкладке.
    /// </summary>
    public class RevitTabGroup
    {
        /// <summary>
        /// Название вкладки.
        /// </summary>
        public string TabName { get; set; } = string.Empty;
        
        /// <summary>
        /// Список панелей.
        /// </summary>
        public List<RevitCommandGroup> Panels { get; set; } = new List<RevitCommandGroup>();
    }
    
    /// <summary>
    /// Сервис для работы с статистикой использования команд.
    /// </summary>
    public class CommandUsageStatsService : ICommandUsageStatsService
    {
        /// <summary>
        /// Counts are persisted once per five recorded uses. Up to four increments live only in
        /// memory until the next save or Flush.
        /// </summary>
        private const int FlushEveryNWrites = 5;

        private readonly string _filePath;
        private readonly object _lock = new object();
        private readonly LorroFen.Config.CommandUsageStats _stats;
        private int _pendingWrites;

        public CommandUsageStatsService()
        {
            string configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorroFen",
                "Config");

            // CreateDirectory also creates missing parent folders. An I/O failure here makes the
            // constructor throw.
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            _filePath = Path.Combine(configDir, "CommandUsageStats.json");
            _stats = Load();
        }

        /// <summary>
        /// Записать использование команды (сохранение на диск каждые 5 вызовов).
        /// </summary>
        /// <param name="commandId">Идентификатор команды.</param>
        public void RecordUsage(string commandId)
        {
            if (string.IsNullOrEmpty(commandId))
                return;

            lock (_lock)
            {
                // CommandId matching is ordinal and case-sensitive, so differently cased ids get
                // separate entries.
                var item = _stats.Items.FirstOrDefault(x => x.CommandId == commandId);
                if (item == null)
                {
                    // An unknown id is added even if it turns out excluded below. It reaches disk
                    // only with the next save.
                    item = new LorroFen.Config.CommandUsageItem { CommandId = commandId };
                    _stats.Items.Add(item);
                }

                // Excluded commands neither count nor move the flush counter forward.
                if (item.Excluded)
                    return;

                item.Count += 1;
                _pendingWrites += 1;

                if (_pendingWrites >= FlushEveryNWrites)
                {
                    // Save swallows its errors and the counter is reset anyway, so a failed write
                    // waits for the next successful save.
                    Save();
                    _pendingWrites = 0;
                }
            }
        }

        /// <summary>
        /// Исключить команду из статистики.
        /// </summary>
        /// <param name="commandId">Идентификатор команды.</param>
        public void Exclude(string commandId)
        {
            if (string.IsNullOrEmpty(commandId))
                return;

            lock (_lock)
            {
                var item = _stats.Items.FirstOrDefault(x => x.CommandId == commandId);
                if (item == null)
                {
                    item = new LorroFen.Config.CommandUsageItem { CommandId = commandId };
                    _stats.Items.Add(item);
                }

                // Exclusion also zeroes the count and saves at once, so the entry drops out of
                // GetRanked immediately.
                item.Excluded = true;
                item.Count = 0;
                Save();
                _pendingWrites = 0;
            }
        }

        /// <summary>
        /// Сбросить счетчик команды.
        /// </summary>
        /// <param name="commandId">Идентификатор команды.</param>
        public void ResetCount(string commandId)
        {
            if (string.IsNullOrEmpty(commandId))
                return;

            lock (_lock)
            {
                var item = _stats.Items.FirstOrDefault(x => x.CommandId == commandId);
                // An unknown id is a no-op; no entry is created just to reset it.
                if (item == null)
                    return;

                item.Count = 0;
                Save();
                _pendingWrites = 0;
            }
        }

        /// <summary>
        /// Получить статистику команд в порядке убывания использования.
        /// Исключенные команды не возвращаются.
        /// </summary>
        public System.Collections.Generic.List<LorroFen.Config.CommandUsageItem> GetRanked()
        {
            lock (_lock)
            {
                // Entries with a zero count are left out, so freshly reset or never-used commands
                // do not rank. ToList returns a snapshot taken under the lock.
                return _stats.Items
                    .Where(x => !x.Excluded && x.Count > 0)
                    .OrderByDescending(x => x.Count)
                    .ToList();
            }
        }

        /// <summary>
        /// Принудительно записать статистику на диск.
        /// </summary>
        public void Flush()
        {
            lock (_lock)
            {
                Save();
                _pendingWrites = 0;
            }
        }

        /// <summary>
        /// Загрузить статистику из файла.
        /// </summary>
        private LorroFen.Config.CommandUsageStats Load()
        {
            // A missing file gives empty stats, which the first save then creates.
            if (!File.Exists(_filePath))
            {
                return new LorroFen.Config.CommandUsageStats();
            }

            try
            {
                string json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<LorroFen.Config.CommandUsageStats>(json) 
                    ?? new LorroFen.Config.CommandUsageStats();
            }
            catch
            {
                return new LorroFen.Config.CommandUsageStats();
            }
        }

        /// <summary>
        /// Сохранить статистику в файл.
        /// </summary>
        private void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(_stats, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllText replaces the whole file with the full in-memory state on every
                // save.
                File.WriteAllText(_filePath, json);
            }
            catch (Exception)
            {
            }
        }
    }
}
