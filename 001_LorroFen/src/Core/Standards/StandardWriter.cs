/*
 * Writes a standard to indented JSON inside a fixed format/version envelope. For each check,
 * CheckNode keeps only the common keys and the keys listed for the check's type, and Prune drops
 * values left at their defaults. ToJson assembles the file and uses WithHeader to reinsert the
 * "//" lines that HeaderOf collected from the previous text. Merge combines several standards,
 * renaming check codes through StandardText.NewId. Diff compares two standards key by key, using
 * the same CheckNode output. Clone makes a copy by a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Запись стандарта в JSON: у проверки остаются общие поля и поля ее типа,
    /// значения по умолчанию не записываются.
    /// </summary>
    public static class StandardWriter
    {
        /// <summary>
        /// A copy of StandardLoader.Json with indentation turned on, so property naming follows the
        /// loader's settings. The keys in Common and TypeFields must match the names these options
        /// produce.
        /// </summary>
        static readonly JsonSerializerOptions Options =
            new JsonSerializerOptions(StandardLoader.Json) { WriteIndented = true };

        /// <summary>
        /// Поля, общие для проверок любого типа.
        /// </summary>
        static readonly HashSet<string> Common = new HashSet<string> {
            "id", "type", "title", "ref", "severity", "required", "todo", "hint", "filter"
        };

        /// <summary>
        /// Keyed by the check's Type value. A type missing here keeps only the Common keys, because
        /// own stays null in CheckNode.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> TypeFields = new Dictionary<string, HashSet<string>> {
            ["name"] = new HashSet<string> { "target", "pattern", "regex", "parts", "defaults", "allowCyrillic", "rename", "onConflict" },
            ["requiredParameters"] = new HashSet<string> { "rows" },
            ["valueFormat"] = new HashSet<string> { "parameters", "allowed", "values", "min", "max", "forbidEmpty", "replacements" },
            ["worksets"] = new HashSet<string> { "requiredWorksets", "categoryWorksets", "linkWorkset" },
            ["projectSettings"] = new HashSet<string> { "units", "projectInfo", "navisView" },
            ["openings"] = new HashSet<string> { "families", "numberParameter", "systemParameter", "ranges", "sizeParameters", "multiple", "deletedWorkset", "revisionParameter", "deletedValue" },
            ["families"] = new HashSet<string> { "categories", "requiredTypeParameters", "forbiddenParameters", "noImports", "pattern", "regex" }
        };

        /// <summary>По умолчанию 'да': записывается только 'нет'.</summary>
        static readonly HashSet<string> TrueByDefault = new HashSet<string> { "allowCyrillic", "excludeTemplates" };

        /// <summary>
        /// Text values equal to the default listed for their key are omitted, so "onConflict":
        /// "skip" is never written.
        /// </summary>
        static readonly Dictionary<string, string> DefaultStrings = new Dictionary<string, string> {
            ["onConflict"] = "skip"
        };

        /// <summary>
        /// Optional metadata is written only when non-empty. Groups are always written, and a group
        /// with no checks keeps an empty "checks" array, because group titles and check arrays are
        /// not pruned.
        /// </summary>
        public static string ToJson(StandardFile standard, string header = "")
        {
            var root = new JsonObject {
                ["format"] = "LorroFen.Standard",
                ["version"] = 1,
                ["name"] = standard.Name
            };
            if (standard.StandardVersion.Length > 0) {
                root["standardVersion"] = standard.StandardVersion;
            }
            if (standard.Source.Length > 0) {
                root["source"] = standard.Source;
            }
            if (standard.Author.Length > 0) {
                root["author"] = standard.Author;
            }
            // Prune returns null when nothing is left after pruning, so empty variables or
            // dictionaries leave the key out entirely.
            JsonNode variables = Prune(JsonSerializer.SerializeToNode(standard.Variables, Options));
            if (variables != null) {
                root["variables"] = variables;
            }
            JsonNode dictionaries = Prune(JsonSerializer.SerializeToNode(standard.Dictionaries, Options));
            if (dictionaries != null) {
                root["dictionaries"] = dictionaries;
            }
            var groups = new JsonArray();
            foreach (StandardGroup group in standard.Groups) {
                var checks = new JsonArray();
                foreach (StandardCheck check in group.Checks) {
                    checks.Add(CheckNode(check));
                }
                groups.Add(new JsonObject { ["title"] = group.Title, ["checks"] = checks });
            }
            root["groups"] = groups;
            return WithHeader(root.ToJsonString(Options), header);
        }

        public static JsonObject CheckNode(StandardCheck check)
        {
            // The node comes from a fresh serialization, so the check object itself is not
            // changed.
            var node = (JsonObject)JsonSerializer.SerializeToNode(check, Options)!;
            TypeFields.TryGetValue(check.Type, out HashSet<string> own);
            var result = new JsonObject();
            // ToList takes a snapshot because entries are removed while iterating. Each entry is
            // removed before it is assigned to result, because System.Text.Json refuses to attach
            // a node that still has a parent.
            foreach (var pair in node.ToList()) {
                if (!Common.Contains(pair.Key) && own?.Contains(pair.Key) != true) {
                    continue;
                }
                node.Remove(pair.Key);
                // id, type, title and severity are copied unpruned, so these keys appear even when
                // their string is empty. Every other key is pruned under its own name, so that
                // key-specific defaults apply.
                JsonNode value = pair.Key is "id" or "type" or "title" or "severity" ? pair.Value : Prune(pair.Value, pair.Key);
                if (value != null) {
                    result[pair.Key] = value;
                }
            }
            return result;
        }

        /// <summary>Глубокий клон: правка копии не должна менять оригинал.</summary>
        public static StandardFile Clone(StandardFile standard)
        {
            // If deserialization yields null, an empty StandardFile is returned instead.
            return JsonSerializer.Deserialize<StandardFile>(JsonSerializer.Serialize(standard, Options), Options)
                ?? new StandardFile();
        }

        /// <summary>
        /// Шапка из "//"-строк в начале файла, до первой строки с кавычкой –
        /// чтобы при обратной записи стандарта примечания не пропадали.
        /// </summary>
        public static string HeaderOf(string json)
        {
            if (string.IsNullOrEmpty(json)) {
                return "";
            }
            var lines = new List<string>();
            // Trimming and stripping a leading BOM let the first line match. For "// A\n{\n  //
            // B\n  \"format\": ..." the result is "// A\n// B", and the bare "{" line is skipped.
            foreach (string line in json.Split('\n')) {
                string trimmed = line.Trim().TrimStart('\uFEFF');
                if (trimmed.IndexOf('\"') >= 0) {
                    break;
                }
                if (trimmed.StartsWith("//", StringComparison.Ordinal)) {
                    lines.Add(trimmed);
                }
            }
            return string.Join("\n", lines);
        }

        static string WithHeader(string json, string header)
        {
            if (string.IsNullOrWhiteSpace(header)) {
                return json;
            }
            // Each non-blank header line is given "// " if it lacks it and is indented by two
            // spaces, so the header "Note" becomes "  // Note".
            string[] lines = header.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Select(l => "  " + (l.StartsWith("//", StringComparison.Ordinal) ? l : "// " + l)).ToArray();
            // The lines go right after the opening "{" line, so the text must start with "{" and
            // contain a newline. Otherwise the JSON is returned without the header.
            int brace = json.IndexOf('\n');
            if (!json.StartsWith("{", StringComparison.Ordinal) || brace < 0) {
                return json;
            }
            var result = new StringBuilder("{");
            // Appends the characters from index 1 up to and including the first newline. For
            // "{\n..." that is just the "\n".
            result.Append(json, 1, brace);    // '{' и конец первой строки
            foreach (string line in lines) {
                result.Append(line).Append('\n');
            }
            result.Append(json, brace + 1, json.Length - brace - 1);
            return result.ToString();
        }

        /// <summary>
        /// Rebuilds the tree and detaches every child from its source, so the node passed in is
        /// emptied. key is the property name the value sits under, so nested keys such as
        /// excludeTemplates get their own default.
        /// </summary>
        static JsonNode Prune(JsonNode node, string key = "")
        {
            switch (node) {
                case null:
                    return null;
                case JsonObject obj: {
                        var result = new JsonObject();
                        foreach (var pair in obj.ToList()) {
                            obj.Remove(pair.Key);
                            JsonNode value = Prune(pair.Value, pair.Key);
                            if (value != null) {
                                result[pair.Key] = value;
                            }
                        }
                        // An object or array left with no entries returns null and vanishes from
                        // its parent. Empty items inside an array are dropped, which can shift the
                        // positions of later items.
                        return result.Count > 0 ? result : null;
                    }
                case JsonArray array: {
                        var result = new JsonArray();
                        foreach (JsonNode item in array.ToList()) {
                            array.Remove(item);
                            JsonNode value = item is JsonValue ? Prune(item, "") : Prune(item, "");
                            if (value != null) {
                                result.Add(value);
                            }
                        }
                        return result.Count > 0 ? result : null;
                    }
                case JsonValue value: {
                        if (value.TryGetValue(out bool flag)) {
                            if (TrueByDefault.Contains(key)) {
                                // Booleans keep only the non-default value. For most keys only
                                // true is written; for TrueByDefault keys only false is written.
                                return flag ? null : (JsonNode)false;
                            }
                            return flag ? (JsonNode)true : null;
                        }
                        if (value.TryGetValue(out string text)) {
                            return text.Length == 0 || (DefaultStrings.TryGetValue(key, out string def) && def == text) ? null : (JsonNode)text;
                        }
                        // A zero is dropped only under "multiple". Other zeros, such as min or
                        // max, are kept.
                        if (key == "multiple" && value.TryGetValue(out double number) && number == 0) {
                            return null;
                        }
                        // Reparsing the value's JSON text gives a fresh node with no parent.
                        return JsonNode.Parse(value.ToJsonString());
                    }
                default:
                    return node;
            }
        }

        /// <summary>
        /// Сборка из нескольких частей: переменные без повторов, значения справочников
        /// объединяются, группы с тем же названием сливаются, коды проверок делаются уникальными.
        /// </summary>
        public static StandardFile Merge(IReadOnlyList<StandardFile> parts)
        {
            var result = new StandardFile();
            if (parts.Count == 0) {
                return result;
            }
            // Name, version, source and author come from the first part only.
            StandardFile first = parts[0];
            result.Name = first.Name;
            result.StandardVersion = first.StandardVersion;
            result.Source = first.Source;
            result.Author = first.Author;
            foreach (StandardFile part in parts) {
                foreach (StandardVariable v in part.Variables) {
                    // Variables are deduplicated by Key, ignoring case, and the first occurrence
                    // wins.
                    if (result.Variables.All(x => !string.Equals(x.Key, v.Key, StringComparison.OrdinalIgnoreCase))) {
                        result.Variables.Add(v);
                    }
                }
                foreach (var catalog in part.Dictionaries) {
                    if (!result.Dictionaries.TryGetValue(catalog.Key, out Dictionary<string, List<string>> merged)) {
                        result.Dictionaries[catalog.Key] = merged = new Dictionary<string, List<string>>();
                    }
                    foreach (var type in catalog.Value) {
                        // A repeated type gets a new list holding the union of its values, without
                        // duplicates and in first-seen order. A type seen for the first time keeps
                        // the part's own list object.
                        merged[type.Key] = merged.TryGetValue(type.Key, out List<string> existing)
                            ? existing.Union(type.Value).ToList() : type.Value;
                    }
                }
                foreach (StandardGroup group in part.Groups) {
                    // Groups are matched by title, ignoring case under the current culture, and
                    // checks from later parts are appended to the matching group.
                    StandardGroup target = result.Groups.FirstOrDefault(x => string.Equals(x.Title, group.Title, StringComparison.CurrentCultureIgnoreCase));
                    if (target == null) {
                        result.Groups.Add(target = new StandardGroup { Title = group.Title });
                    }
                    foreach (StandardCheck check in group.Checks) {
                        // The part's check object is renamed in place and added to the result. A
                        // check without an id takes its type as the code. If two parts both hold
                        // "name", the second becomes "name.2".
                        check.Id = StandardText.NewId(result, check.Id.Length > 0 ? check.Id : check.Type);
                        target.Checks.Add(check);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Отличия двух версий стандарта: что добавилось, что выбыло и по каким
        /// ключам отличается каждая проверка.
        /// </summary>
        public static List<StandardDiff> Diff(StandardFile current, StandardFile next)
        {
            var result = new List<StandardDiff>();
            // A null current is treated as an empty standard, so every check in next is reported
            // as added.
            if (current == null) {
                current = new StandardFile();
            }
            // Author is not compared.
            if (current.Name != next.Name || current.Source != next.Source || current.StandardVersion != next.StandardVersion) {
                result.Add(new StandardDiff { Kind = "meta", Title = "Название, источник или версия", Detail = next.Name });
            }
            // Only the ordered list of keys is compared, so reordering variables counts as a
            // change, while edited values do not.
            string beforeVariables = string.Join(",", current.Variables.Select(v => v.Key));
            string afterVariables = string.Join(",", next.Variables.Select(v => v.Key));
            if (beforeVariables != afterVariables) {
                result.Add(new StandardDiff { Kind = "meta", Title = "Переменные проекта", Detail = afterVariables });
            }
            // Checks are indexed by Id, compared case-sensitively. When ids repeat, only the first
            // check with that id is compared.
            var before = current.Groups.SelectMany(g => g.Checks).GroupBy(c => c.Id)
                .ToDictionary(g => g.Key, g => g.First());
            var seen = new HashSet<string>();
            foreach (StandardGroup group in next.Groups) {
                foreach (StandardCheck check in group.Checks) {
                    seen.Add(check.Id);
                    if (!before.TryGetValue(check.Id, out StandardCheck old)) {
                        result.Add(new StandardDiff { Kind = "added", Title = check.Title, Detail = group.Title });
                        continue;
                    }
                    var a = CheckNode(old);
                    var b = CheckNode(check);
                    var keys = a.Select(p => p.Key).Union(b.Select(p => p.Key))
                        .Where(k => a[k]?.ToJsonString() != b[k]?.ToJsonString()).ToList();
                    if (keys.Count > 0) {
                        result.Add(new StandardDiff { Kind = "changed", Title = check.Title, Detail = string.Join(", ", keys) });
                    }
                }
            }
            // Ids of the old version that no longer appear in next are reported as removed.
            foreach (StandardCheck check in before.Values.Where(c => !seen.Contains(c.Id))) {
                result.Add(new StandardDiff { Kind = "removed", Title = check.Title });
            }
            return result;
        }
    }

    /// <summary>Строка журнала изменений: добавлено / выбыло / изменено.</summary>
    public sealed class StandardDiff
    {
        /// <summary>
        /// Diff uses "meta", "added", "changed" or "removed". Detail holds the group title for an
        /// added check and the list of differing keys for a changed one.
        /// </summary>
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
    }
}
