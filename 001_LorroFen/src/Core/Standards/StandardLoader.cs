/*
 * Parses standard-file text into a StandardFile plus a list of issues, reporting problems instead
 * of throwing. Load parses raw JSON, checks the format marker, rejects newer versions, and then
 * deserializes with the shared Json options; any failure up to this point ends the load with a
 * single error. After Normalize replaces JSON nulls with defaults, each check in each group is
 * given an id if it lacks one. It is then tested for a duplicate id, a known type, bad regexes and
 * missing required fields. Each failure becomes an error and puts the check's id into
 * BlockedChecks, while the rest of the file still loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Чтение файла стандарта «LorroFen.Standard» (версия 1): JSON с комментариями «//».
    /// Ошибки файла не роняют загрузку — они попадают в <see cref="StandardLoadResult.Issues"/>,
    /// а проверка, которую нельзя выполнить, — в <see cref="StandardLoadResult.BlockedChecks"/>.
    /// </summary>
    public static class StandardLoader
    {
        public const string Format = "LorroFen.Standard";
        public const int Version = 1;

        /// <summary>Общие с <see cref="StandardWriter"/> настройки: имена camelCase, комментарии допустимы.</summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = null,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>Типы проверок, которые умеет прогон стандарта.</summary>
        public static readonly IReadOnlyList<string> CheckTypes = new[] {
            "name", "requiredParameters", "valueFormat", "worksets", "projectSettings", "openings", "families"
        };

        public static StandardLoadResult Load(string text)
        {
            var result = new StandardLoadResult();
            JsonDocument doc;
            try
            {
                // These parse options match the serializer's, so files with comments and trailing
                // commas pass both stages; null text becomes empty, which fails parsing and is
                // reported like any other bad JSON.
                doc = JsonDocument.Parse(text ?? "", new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            }
            catch (JsonException ex)
            {
                // LineNumber is zero-based, hence the +1; when it is missing, -1 + 1 leaves 0.
                result.Issues.Add(new StandardIssue { Level = IssueLevel.Error, Line = (int)(ex.LineNumber ?? -1) + 1, Message = "файл не читается как JSON: " + ex.Message });
                return result;
            }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("format", out JsonElement format) || format.ValueKind != JsonValueKind.String
                    || format.GetString() != Format)
                {
                    result.Issues.Add(new StandardIssue { Level = IssueLevel.Error, Path = "format", Message = "это не файл стандарта (нужен format «" + Format + "»)" });
                    return result;
                }
                // Only a newer integer version is refused; a missing, non-numeric or older version
                // is read as the current one.
                if (root.TryGetProperty("version", out JsonElement version) && version.ValueKind == JsonValueKind.Number
                    && version.TryGetInt32(out int v) && v > Version)
                {
                    result.Issues.Add(new StandardIssue { Level = IssueLevel.Error, Path = "version", Message = $"версия файла {v} новее программы ({Version}) — обновите LorroFen" });
                    return result;
                }
                try
                {
                    result.Standard = root.Deserialize<StandardFile>(Json);
                }
                catch (JsonException ex)
                {
                    // The path from the exception points at the field whose JSON kind did not fit
                    // the property type.
                    result.Issues.Add(new StandardIssue { Level = IssueLevel.Error, Path = ex.Path ?? "", Message = "поле не того вида: " + ex.Message });
                    return result;
                }
            }
            // Guards against a null from deserialization, so later steps always have an object to
            // work on.
            StandardFile std = result.Standard ??= new StandardFile();
            Normalize(std);
            if (std.Name.Length == 0)
            {
                result.Issues.Add(new StandardIssue { Level = IssueLevel.Warning, Path = "name", Message = "у стандарта нет названия" });
            }
            // Ordinal comparison means ids differing only in case count as different.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int g = 0; g < std.Groups.Count; g++)
            {
                for (int i = 0; i < std.Groups[g].Checks.Count; i++)
                {
                    StandardCheck c = std.Groups[g].Checks[i];
                    string path = $"groups[{g}].checks[{i}]";
                    if (c.Id.Length == 0)
                    {
                        // A check without an id gets one here, before the duplicate test, so it
                        // can still be blocked and reported under that id.
                        c.Id = StandardText.NewId(std, c.Type.Length > 0 ? c.Type : "check");
                        result.Issues.Add(new StandardIssue { Level = IssueLevel.Warning, Path = path, CheckId = c.Id, Message = "у проверки нет кода — назначен «" + c.Id + "»" });
                    }
                    // Taken once for all messages of this check; an id that was just generated
                    // does not appear in the text, so its line is 0.
                    int line = LineOf(text, c.Id);
                    void Block(string message)
                    {
                        result.Issues.Add(new StandardIssue { Level = IssueLevel.Error, Path = path, Line = line, CheckId = c.Id, Message = c.Id + ": " + message });
                        result.BlockedChecks.Add(c.Id);
                    }
                    // The first check with a given id is kept; every later one with the same id is
                    // blocked and not examined further.
                    if (!seen.Add(c.Id))
                    {
                        Block("код проверки повторяется");
                        continue;
                    }
                    // Type names are compared exactly, so "Name" counts as an unknown type.
                    if (!CheckTypes.Contains(c.Type))
                    {
                        Block("неизвестный тип проверки «" + c.Type + "»");
                        continue;
                    }
                    // Each problem gets its own error entry, and each one also adds the id to
                    // BlockedChecks.
                    foreach (string problem in Problems(c))
                    {
                        Block(problem);
                    }
                    if (c.Todo.Length > 0)
                    {
                        result.Issues.Add(new StandardIssue { Level = IssueLevel.Todo, Path = path, Line = line, CheckId = c.Id, Message = c.Id + ": " + c.Todo });
                    }
                }
            }
            return result;
        }

        /// <summary>Почему проверку нельзя выполнить; пусто — можно.</summary>
        static IEnumerable<string> Problems(StandardCheck c)
        {
            // The check's own regex fields, its row formats and its regex replacements are tested
            // together; empty strings are skipped, so an unset Allowed never counts as an error.
            foreach ((string field, string re) in new[] { ("regex", c.Regex), ("allowed", c.Allowed ?? "") }
                .Concat(c.Rows.Select(r => ("rows.format", r.Format)))
                .Concat(c.Replacements.Where(r => r.IsRegex).Select(r => ("replacements.find", r.Find))))
            {
                if (re.Length > 0 && !IsRegex(re))
                {
                    yield return "ошибка в регулярном выражении " + field + ": " + re;
                }
            }
            // The first matching case wins, so a name check missing both pattern and target
            // reports only the pattern message; requiredParameters and valueFormat share one
            // message.
            switch (c.Type)
            {
                case "name" when c.Pattern.Trim().Length == 0 && c.Regex.Trim().Length == 0:
                    yield return "нет ни шаблона имени (pattern), ни regex";
                    break;
                case "name" when c.Target.Length == 0:
                    yield return "не указано, что проверяется (target)";
                    break;
                case "requiredParameters" when c.Rows.Count == 0:
                case "valueFormat" when c.Parameters.Count == 0:
                    yield return "нет параметров для проверки";
                    break;
                case "openings" when c.Families.Count == 0:
                    yield return "не указаны семейства отверстий (families)";
                    break;
            }
        }

        static bool IsRegex(string re)
        {
            try
            {
                // Compiling the pattern is the test itself; parse errors surface as
                // ArgumentException.
                _ = new Regex(re);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>JSON null на месте списка или строки заменяет значение по умолчанию — возвращаем его.</summary>
        static void Normalize(StandardFile std)
        {
            std.Name ??= "";
            std.StandardVersion ??= "";
            std.Source ??= "";
            std.Author ??= "";
            std.Variables ??= new List<StandardVariable>();
            std.Dictionaries ??= new Dictionary<string, Dictionary<string, List<string>>>();
            std.Groups ??= new List<StandardGroup>();
            // Null entries in the groups and checks arrays are removed rather than replaced with
            // defaults.
            std.Groups.RemoveAll(g => g == null);
            foreach (StandardGroup g in std.Groups)
            {
                g.Title ??= "";
                g.Checks ??= new List<StandardCheck>();
                g.Checks.RemoveAll(c => c == null);
                foreach (StandardCheck c in g.Checks)
                {
                    c.Id ??= "";
                    c.Type ??= "";
                    c.Title ??= "";
                    c.Filter ??= new StandardFilter();
                    c.Target ??= "";
                    c.Pattern ??= "";
                    c.Regex ??= "";
                    c.OnConflict ??= "skip";
                    c.Todo ??= "";
                    c.Rows ??= new List<RequiredParameterRow>();
                    c.Parameters ??= new List<string>();
                    c.Values ??= new List<string>();
                    c.Replacements ??= new List<Replacement>();
                    c.Families ??= new List<string>();
                    c.Ranges ??= new List<NumberRange>();
                    c.NumberParameter ??= "";
                    c.SystemParameter ??= "";
                    c.RevisionParameter ??= "";
                    c.DeletedValue ??= "";
                    c.DeletedWorkset ??= "";
                }
            }
        }

        /// <summary>Номер строки, где объявлен код проверки, — для сообщения «стр. N».</summary>
        static int LineOf(string text, string id)
        {
            Match m = Regex.Match(text ?? "", "\"id\"\\s*:\\s*\"" + Regex.Escape(id) + "\"");
            return m.Success ? text.Take(m.Index).Count(ch => ch == '\n') + 1 : 0;
        }
    }
}
