/*
 * Converts between the text fields of the standard editor and the lists and dictionaries a
 * standard holds. Each Parse method reads back what its Format counterpart writes. All parsers go
 * through Lines, which trims lines, drops blank ones and skips lines that lack their separator.
 * The class also pulls a JSON object out of a reply, cuts long documents into bounded pieces and
 * picks an unused check code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Разбор и сборка текста полей редактора стандарта.
    /// </summary>
    public static class StandardText
    {
        static readonly char[] ListSeparators = { ';', '\n', '\r' };

        /// <summary>
        /// Список через ';' или с новой строки; пустые элементы отбрасываются.
        /// </summary>
        public static List<string> SplitList(string text)
        {
            // Semicolons and line breaks act as the same separator. Rejoining with newlines lets
            // Lines trim each item and drop blank ones, so "a; b;; \n c" gives ["a", "b", "c"].
            string[] parts = (text ?? "").Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
            return Lines(string.Join("\n", parts)).ToList();
        }

        public static string JoinList(IEnumerable<string> items)
        {
            // The "; " separator reads back through SplitList into the same items.
            return items == null ? "" : string.Join("; ", items);
        }

        static IEnumerable<string> Lines(string text)
        {
            return (text ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0);
        }

        /// <summary>Текст вида "Часть: Вариант; Вариант"/"Часть: re:...".</summary>
        public static Dictionary<string, List<string>> ParseParts(string text)
        {
            var parts = new Dictionary<string, List<string>>();
            foreach (string line in Lines(text)) {
                // Only the first colon separates, so a value may contain colons. A line with no
                // colon, or one that starts with a colon, is skipped.
                int c = line.IndexOf(':');
                if (c <= 0) {
                    continue;
                }
                // Outer braces are stripped from the key, so "{Level}: 01; 02" is stored under
                // "Level" with ["01", "02"].
                string family = line.Substring(0, c).Trim().Trim('{', '}');
                string rest = line.Substring(c + 1).Trim();
                // A value starting with "re:" stays as one item, so semicolons inside the pattern
                // are not split. A repeated key replaces the earlier line.
                parts[family] = rest.StartsWith("re:", StringComparison.OrdinalIgnoreCase)
                    ? new List<string> { rest }
                    : SplitList(rest);
            }
            return parts;
        }

        public static string FormatParts(Dictionary<string, List<string>> parts)
        {
            return parts == null ? "" : string.Join("\n", parts.Select(p => p.Key + ": " + JoinList(p.Value)));
        }

        public static Dictionary<string, string> ParseDefaults(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (string line in Lines(text)) {
                // The first '=' splits, so "Prefix = A=B" maps "Prefix" to "A=B". Later duplicates
                // win.
                int c = line.IndexOf('=');
                if (c > 0) {
                    result[line.Substring(0, c).Trim().Trim('{', '}')] = line.Substring(c + 1).Trim();
                }
            }
            return result;
        }

        public static string FormatDefaults(Dictionary<string, string> defaults)
        {
            return defaults == null ? "" : string.Join("\n", defaults.Select(p => p.Key + " = " + p.Value));
        }

        /// <summary>
        /// Строки вида "Справочник: Тип = Значение; Значение".
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<string>>> ParseDictionaries(string text)
        {
            var result = new Dictionary<string, Dictionary<string, List<string>>>();
            foreach (string line in Lines(text)) {
                int c = line.IndexOf(':');
                int e = line.IndexOf('=');
                // A colon must come before the '=' with at least one character between them. A
                // line with no '=', or with '=' first, is skipped.
                if (c <= 0 || e <= c + 1) {
                    continue;
                }
                string family = line.Substring(0, c).Trim();
                string type = line.Substring(c + 1, e - c - 1).Trim();
                if (type.Length == 0) {
                    continue;
                }
                // "Walls: Basic = A; B" yields result["Walls"]["Basic"] = ["A", "B"]. A repeated
                // family merges its types, and a repeated type replaces its values. Unlike
                // ParseParts, braces stay in the name.
                if (!result.TryGetValue(family, out Dictionary<string, List<string>> types)) {
                    result[family] = types = new Dictionary<string, List<string>>();
                }
                types[type] = SplitList(line.Substring(e + 1));
            }
            return result;
        }

        public static string FormatDictionaries(Dictionary<string, Dictionary<string, List<string>>> dictionaries)
        {
            if (dictionaries == null) {
                return "";
            }
            return string.Join("\n", dictionaries.SelectMany(d =>
                d.Value.Select(e => d.Key + ": " + e.Key + " = " + JoinList(e.Value))));
        }

        /// <summary>
        /// JSON из ответа: содержимое блока ``` (если есть), от первой '{' до последней '}'.
        /// </summary>
        public static string ExtractJson(string text)
        {
            string result = text ?? "";
            // When a fence is found, the body runs from the line after the opening ``` to the next
            // ```. Without a closing fence, the whole text is kept.
            int fence = result.IndexOf("```", StringComparison.Ordinal);
            if (fence >= 0) {
                int body = result.IndexOf('\n', fence);
                int close = body > 0 ? result.IndexOf("```", body, StringComparison.Ordinal) : -1;
                if (close > body) {
                    result = result.Substring(body + 1, close - body - 1);
                }
            }
            // From "Here:\n```json\n{\"a\":1}\n```" this takes {"a":1}. If there is no '{' before
            // a '}', the text is returned as it stands.
            int f = result.IndexOf('{');
            int l = result.LastIndexOf('}');
            return f >= 0 && l > f ? result.Substring(f, l - f + 1) : result;
        }

        /// <summary>
        /// Длинный документ бьется на части не длиннее max – по абзацу,
        /// иначе по строке, иначе ровно по max.
        /// </summary>
        public static List<string> SplitDocument(string text, int max)
        {
            var pieces = new List<string>();
            string rest = (text ?? "").Trim();
            while (rest.Length > max) {
                // A blank-line break in the first half of max is rejected. With max 100, a blank
                // line at 30 is skipped, a newline at 70 gives a 70-character piece, and with
                // neither the cut falls at exactly 100.
                int cut = rest.LastIndexOf("\n\n", max, StringComparison.Ordinal);
                if (cut < max / 2) {
                    cut = rest.LastIndexOf('\n', max);
                }
                if (cut < max / 2) {
                    cut = max;
                }
                pieces.Add(rest.Substring(0, cut).Trim());
                rest = rest.Substring(cut).Trim();
            }
            if (rest.Length > 0) {
                pieces.Add(rest);
            }
            return pieces;
        }

        /// <summary>
        /// Свободный код проверки: занятый код – код.2, код.3.
        /// </summary>
        public static string NewId(StandardFile standard, string type)
        {
            var used = new HashSet<string>(standard.Groups.SelectMany(g => g.Checks).Select(c => c.Id),
                StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(type)) {
                return type;
            }
            // If "name" and "name.2" are already taken, the result is "name.3". Codes are compared
            // ignoring case.
            for (int n = 2; ; n++) {
                if (!used.Contains(type + "." + n)) {
                    return type + "." + n;
                }
            }
        }
    }
}
