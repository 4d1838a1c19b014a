/*
 * Keeps a user list of wall type names with their thermal resistance, read from and written to a
 * JSON file. Load never throws: a missing or unreadable file gives an empty list, and the path is
 * kept so that a later Save writes there. Callers edit Entries directly and call Save, which
 * returns an error text instead of throwing. Lookups match trimmed names without regard to case,
 * and an entry with zero or negative resistance counts as not found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LorroFen.Core.HeatBalance.Resistance;

namespace LorroFen.Services.HeatBalance
{
    /// <summary>Строка справочника R: имя типа ограждения и его сопротивление, м²·°C/Вт.</summary>
    public sealed class TypeResistanceEntry
    {
        public string TypeName { get; set; } = string.Empty;
        public double ResistanceM2KW { get; set; }
    }

    /// <summary>
    /// Справочник R пользователя по имени типа: хранится в
    /// %AppData%\LorroFen\HeatBalance\resistance_catalog.json и служит источником
    /// <see cref="Core.HeatBalance.Models.ResistanceSource.UserCatalog"/>.
    /// </summary>
    public sealed class TypeResistanceCatalogService : ITypeResistanceCatalog
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        private readonly string _filePath;

        private TypeResistanceCatalogService(string filePath, List<TypeResistanceEntry> entries)
        {
            _filePath = filePath;
            Entries = entries;
        }

        /// <summary>Строки справочника; правки сохраняет <see cref="Save"/>.</summary>
        public List<TypeResistanceEntry> Entries { get; }

        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorroFen", "HeatBalance", "resistance_catalog.json");

        /// <summary>Нет файла или он нечитаем — пустой справочник.</summary>
        public static TypeResistanceCatalogService Load() => Load(DefaultPath);

        public static TypeResistanceCatalogService Load(string filePath)
        {
            List<TypeResistanceEntry> entries = null;
            try
            {
                if (File.Exists(filePath))
                    entries = JsonSerializer.Deserialize<List<TypeResistanceEntry>>(File.ReadAllText(filePath), Options);
            }
            catch (Exception)
            {
            }
            // The path is kept even when reading failed, so Save overwrites an unreadable file.
            return new TypeResistanceCatalogService(filePath, entries ?? new List<TypeResistanceEntry>());
        }

        /// <summary>Имя типа сравнивается без учёта регистра и крайних пробелов.</summary>
        public bool TryGetResistance(string typeName, out double resistanceM2KW)
        {
            var key = typeName?.Trim() ?? string.Empty;
            // LastOrDefault makes the later duplicate win, e.g. "Wall A" 2.5 and " wall a " 3.1
            // give 3.1.
            var entry = Entries.LastOrDefault(e => string.Equals(e.TypeName?.Trim(), key, StringComparison.OrdinalIgnoreCase));
            resistanceM2KW = entry?.ResistanceM2KW ?? 0.0;
            // A matched entry with R of 0 or less returns false, though the out value still
            // carries that R.
            return entry != null && resistanceM2KW > 0.0;
        }

        /// <summary>Возвращает null при успехе или текст ошибки для пользователя.</summary>
        public string Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                // Rows with blank names are left out of the file but stay in Entries until the
                // next Load.
                var rows = Entries.Where(e => !string.IsNullOrWhiteSpace(e.TypeName)).ToList();
                File.WriteAllText(_filePath, JsonSerializer.Serialize(rows, Options));
                return null;
            }
            catch (Exception ex)
            {
                return "Не удалось сохранить справочник R: " + ex.Message;
            }
        }
    }
}
