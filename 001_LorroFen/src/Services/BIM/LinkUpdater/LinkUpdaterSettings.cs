using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LorroFen.Services.BIM.LinkUpdater;

/// <summary>
/// Параметры инструмента «Обновление файлов связанных моделей», сохраняемые между сеансами.
/// </summary>
public sealed class LinkUpdaterSettings
{
    /// <summary>
    /// Empty strings mean nothing was chosen yet; a fresh install and an unreadable file both start
    /// from these defaults.
    /// </summary>
    public string RevitServerHost { get; set; } = string.Empty;
    public string RevitServerFolder { get; set; } = string.Empty;
    public bool RevitServerIncludeSubfolders { get; set; } = true;

    public string FolderForUpdate { get; set; } = string.Empty;
    public bool FolderForUpdateRecursive { get; set; }

    public string FolderForAdd { get; set; } = string.Empty;
    public bool FolderForAddRecursive { get; set; }

    /// <summary>Продолжать пакетную обработку, если одна связь завершилась ошибкой.</summary>
    public bool ContinueOnRevitErrors { get; set; } = false;

    /// <summary>
    /// Скрытые дополнительные колонки таблицы: ключ — имя окна, значение — идентификаторы
    /// колонок.
    /// </summary>
    public Dictionary<string, List<string>> HiddenColumns { get; set; }
        = new();
}

/// <summary>
/// Хранит настройки окна в JSON. Если файла нет или его не удалось прочитать,
/// используются настройки по умолчанию.
/// </summary>
public sealed class LinkUpdaterSettingsService : ILinkUpdaterSettingsService
{
    private readonly string _filePath;

    public LinkUpdaterSettingsService()
    {
        // Корень «%Appdata%\LorroFen»; файл инструмента — «link_updater.json».
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");

        // CreateDirectory does nothing when the folder exists, so every construction can call it;
        // Save relies on the folder being there.
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "link_updater.json");
    }

    public LinkUpdaterSettings Load()
    {
        // A missing file is the normal first run, not an error, so it returns defaults without
        // trying to read.
        if (!File.Exists(_filePath))
            return new LinkUpdaterSettings();

        try
        {
            string json = File.ReadAllText(_filePath);
            // A JSON literal "null" deserializes to null, so the fallback keeps the return value
            // never null.
            return JsonSerializer.Deserialize<LinkUpdaterSettings>(json) ?? new LinkUpdaterSettings();
        }
        catch (Exception)
        {
            // Any read or parse failure falls back to defaults, so a broken file never stops the
            // tool from opening.
            return new LinkUpdaterSettings();
        }
    }

    public void Save(LinkUpdaterSettings settings)
    {
        try
        {
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // WriteAllText replaces the whole file; a failure here is swallowed, so settings may
            // be lost without notice.
            File.WriteAllText(_filePath, json);
        }
        catch (Exception)
        {
        }
    }
}
