/*
 * Describes a workset template as a JSON-serializable model: a name, worksets each with rule rows,
 * and a naming mask for link worksets. It also reads and writes that model. FromJson refuses
 * empty, malformed or newer-format files with InvalidDataException. It repairs null collections,
 * drops worksets without a name and null rule rows, and trims the names that remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Шаблон рабочих наборов — переносимый снимок настройки проекта.
    /// </summary>
    public sealed class WorksetTemplate
    {
        /// <summary>Версия формата описания.</summary>
        public int FormatVersion { get; set; } = 1;
        public string Name { get; set; } = string.Empty;
        public List<WorksetTemplateEntry> Worksets { get; set; } = new List<WorksetTemplateEntry>();
        public LinkWorksetNamingSettings LinkNaming { get; set; } = new LinkWorksetNamingSettings();
    }

    public sealed class WorksetTemplateEntry
    {
        public string Name { get; set; } = string.Empty;
        public List<WorksetRule> Rules { get; set; } = new List<WorksetRule>();
    }

    /// <summary>
    /// Одна строка правил — (вид содержимого, категория) или (вид, параметр, фильтр).
    /// </summary>
    public sealed class WorksetRule
    {
        public WorksetContentKind? Kind { get; set; }
        public string Category { get; set; } = string.Empty;
        public string ParameterName { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public ParameterCondition Condition { get; set; }

        /// <summary>Пустая строка правил.</summary>
        [JsonIgnore]
        public bool IsEmpty
        {
            // Value and Condition are ignored here, so a row holding only a Value still counts as
            // empty.
            get { return !Kind.HasValue && string.IsNullOrWhiteSpace(Category) && string.IsNullOrWhiteSpace(ParameterName); }
        }

        /// <summary>Выбор по параметру.</summary>
        [JsonIgnore]
        public bool UsesParameter
        {
            get { return !string.IsNullOrWhiteSpace(ParameterName); }
        }
    }

    /// <summary>
    /// Настройка имён наборов для связей.
    /// </summary>
    public sealed class LinkWorksetNamingSettings
    {
        public string Mask { get; set; } = "00_Связи_{имя}";
        public bool IncludeCad { get; set; }
    }

    /// <summary>Чтение и запись шаблона.</summary>
    public static class WorksetTemplateSerializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() },
        };

        public static string ToJson(WorksetTemplate template)
        {
            return JsonSerializer.Serialize(template ?? throw new ArgumentNullException(nameof(template)), Options);
        }

        public static WorksetTemplate FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Файл шаблона пуст");
            WorksetTemplate template;
            // Parser errors are rewrapped, so callers only need to catch InvalidDataException.
            try { template = JsonSerializer.Deserialize<WorksetTemplate>(json, Options); }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Файл не похож на шаблон рабочих наборов: " + exception.Message, exception);
            }
            // The JSON literal null deserializes without error to a null template and is caught
            // here.
            if (template == null) throw new InvalidDataException("Файл шаблона пуст");
            // A file without FormatVersion keeps the initializer value 1 and is accepted.
            if (template.FormatVersion > 1)
                throw new InvalidDataException("Шаблон сохранён более новой версией LorroFen (формат " + template.FormatVersion + "). Обновите плагин.");
            if (template.Worksets == null) template.Worksets = new List<WorksetTemplateEntry>();
            if (template.LinkNaming == null) template.LinkNaming = new LinkWorksetNamingSettings();
            // Worksets are not deduplicated, so repeated names survive this step.
            template.Worksets = template.Worksets.Where(w => w != null && !string.IsNullOrWhiteSpace(w.Name)).ToList();
            foreach (var entry in template.Worksets)
            {
                entry.Name = entry.Name.Trim();
                entry.Rules = (entry.Rules ?? new List<WorksetRule>()).Where(r => r != null).ToList();
            }
            return template;
        }
    }
}
