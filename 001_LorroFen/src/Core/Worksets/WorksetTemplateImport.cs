using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Разбор списка имён рабочих наборов — без Revit.
    /// </summary>
    public static class WorksetTemplateImport
    {
        /// <summary>
        /// Имена наборов из списка — отклонённые возвращаются отдельно с причиной.
        /// </summary>
        public static IReadOnlyList<string> NamesFromText(string text, out IReadOnlyList<string> rejected)
        {
            var names = new List<string>();
            var rejections = new List<string>();
            // Duplicates are detected case-insensitively under the current culture, so "Двери" and
            // "двери" keep only the first spelling seen.
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // Normalising CRLF first means a Windows paste doesn't leave a stray "\r" at the end
            // of every name.
            foreach (var line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                var name = line.Trim().TrimStart('\uFEFF'); // BOM в начале файла
                // Blank lines and lines starting with "#" are skipped silently and never show up
                // in the rejected list.
                if (name.Length == 0 || name.StartsWith("#", StringComparison.Ordinal)) continue;
                // Names are checked against an empty set of existing names, so only the name
                // itself is validated here; repeats are handled by the seen set.
                var problem = WorksetNameRules.Validate(name, Enumerable.Empty<string>(), null);
                // A rejected name is not added to seen, so a later valid line with the same text
                // can still be accepted.
                if (problem.Length > 0) rejections.Add("«" + name + "» — " + problem);
                else if (seen.Add(name)) names.Add(name);
            }
            rejected = rejections;
            return names;
        }
    }

    /// <summary>
    /// Имя набора для связи — чистая часть (без Revit).
    /// </summary>
    public static class LinkWorksetNaming
    {
        /// <summary>
        /// Only the first matching extension is stripped, so "plan.dwg.pdf" becomes "plan.dwg".
        /// </summary>
        private static readonly string[] Extensions = { ".rvt", ".dwg", ".dxf", ".dgn", ".ifc", ".nwc", ".nwd", ".skp", ".sat", ".rcp", ".rcs", ".pdf" };

        public static string FileStem(string displayName)
        {
            var name = (displayName ?? string.Empty).Trim();
            // Everything from " : " onwards is cut off; the check is > 0, so a name that starts
            // with the separator is left whole.
            var colon = name.IndexOf(" : ", StringComparison.Ordinal);
            if (colon > 0) name = name.Substring(0, colon);
            var type = name.IndexOf("· тип", StringComparison.Ordinal);
            if (type > 0) name = name.Substring(0, type);
            name = name.Trim();
            foreach (var extension in Extensions)
                if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    return name.Substring(0, name.Length - extension.Length).Trim();
            return name;
        }

        /// <summary>
        /// Имя набора из маски — запрещённые в имени набора символы (\ : { } [ ] | ; &lt; &gt; ? ` ~) заменяются на «_».
        /// </summary>
        public static string WorksetName(string mask, string fileStem)
        {
            // A blank mask falls back to the bare file stem.
            var template = string.IsNullOrWhiteSpace(mask) ? "{имя}" : mask.Trim();
            // Both placeholders are accepted; a stem containing a placeholder is not substituted
            // again, because each Replace runs once over the whole string.
            var raw = template.Replace("{имя}", fileStem ?? string.Empty).Replace("{name}", fileStem ?? string.Empty);
            var forbidden = "\\:{}[]|;<>?`~";
            var result = new System.Text.StringBuilder(raw.Length);
            // Forbidden characters are replaced one for one, so the length is unchanged: "A:B"
            // becomes "A_B".
            foreach (var character in raw) result.Append(forbidden.IndexOf(character) >= 0 ? '_' : character);
            return result.ToString().Trim();
        }

        /// <summary>Маска годится, только если в ней есть {имя} или {name}.</summary>
        public static bool IsValidMask(string mask)
        {
            return !string.IsNullOrWhiteSpace(mask) && (mask.Contains("{имя}") || mask.Contains("{name}"));
        }
    }
}
