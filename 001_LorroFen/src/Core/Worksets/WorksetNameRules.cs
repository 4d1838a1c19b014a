/*
 * Checks a proposed workset name before any transaction runs, and proposes a free name. Validate
 * trims the input and then tests it in a fixed order, returning the first reason it finds. It
 * checks for an empty name, then prohibited characters, then an unchanged name, then a clash with
 * existing names. An empty string means the name is accepted. Suggest returns the base name or the
 * first free numbered variant of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Чистые проверки имени рабочего набора до транзакции.
    /// </summary>
    public static class WorksetNameRules
    {
        /// <summary>
        /// A name is rejected if it contains any one of these characters.
        /// </summary>
        public const string ProhibitedChars = "\\:{}[]|;<>?`~";

        /// <summary>
        /// Причина, почему имя нельзя принять, или пустая строка, если
        /// можно. Сравнение с существующими именами без учёта регистра.
        /// </summary>
        public static string Validate(string name, IEnumerable<string> existingNames, string currentName = null)
        {
            string value = (name ?? string.Empty).Trim();
            if (value.Length == 0) return "Имя не может быть пустым";
            // Distinct lists each bad character once, in the order it first appears, so "a<b<c"
            // reports only "<".
            List<char> prohibited = value.Where(c => ProhibitedChars.IndexOf(c) >= 0)
                .Distinct()
                .ToList();
            if (prohibited.Count > 0)
                return "Недопустимые символы: " + string.Join(" ", prohibited);
            // This comparison is ordinal and so case-sensitive, which means a change of letter
            // case alone does not count as "unchanged".
            if (currentName != null
                && string.Equals(value, currentName.Trim(), StringComparison.Ordinal))
                return "Имя не изменилось";
            // The current name is left out of the clash check, so renaming "Walls" to "WALLS"
            // passes instead of clashing with itself.
            bool taken = (existingNames ?? Enumerable.Empty<string>())
                .Where(n => currentName == null
                    || !string.Equals(n, currentName, StringComparison.CurrentCultureIgnoreCase))
                .Any(n => string.Equals(n.Trim(), value, StringComparison.CurrentCultureIgnoreCase));
            return taken ? "Набор с таким именем уже есть" : string.Empty;
        }

        /// <summary>
        /// Основа — если свободна, иначе основа (2), (3) и дальше.
        /// </summary>
        public static string Suggest(string baseName, IEnumerable<string> existingNames)
        {
            // Taken names are matched ignoring case but are not trimmed.
            var taken = new HashSet<string>(existingNames ?? Enumerable.Empty<string>(),
                StringComparer.CurrentCultureIgnoreCase);
            string root = string.IsNullOrWhiteSpace(baseName) ? "Новый рабочий набор" : baseName.Trim();
            if (!taken.Contains(root)) return root;
            // With "Doors" and "Doors (2)" taken, the loop tries 2 and then 3 and returns "Doors
            // (3)".
            for (int number = 2; ; number++)
            {
                string candidate = root + " (" + number.ToString(CultureInfo.InvariantCulture) + ")";
                if (!taken.Contains(candidate)) return candidate;
            }
        }
    }
}
