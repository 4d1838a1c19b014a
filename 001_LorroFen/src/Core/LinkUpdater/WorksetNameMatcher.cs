using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.LinkUpdater
{
    /// <summary>
    /// Сопоставление имён по совпадению подстроки — нужно, чтобы новое имя из шаблона
    /// находило своё рабочее имя в модели даже при другом префиксе. Пример:
    /// шаблон «1.1_КО_АСОУЭ» → модель «1.1_КО_АСОУЭ v.2».
    /// </summary>
    public sealed class WorksetNameMatcher
    {
        /// <summary>
        /// Ищет имя, содержащее искомую строку (без учёта регистра), и возвращает первое такое.
        /// Если таких нет — первое имя с той же дисциплиной.
        /// </summary>
        public string Match(string name, IReadOnlyList<string> worksetNames)
        {
            // Empty or blank names, a null list and an empty list all give null, never an
            // exception.
            if (string.IsNullOrWhiteSpace(name) || worksetNames == null || worksetNames.Count == 0)
                return null;

            // Substring match wins over discipline match, so a name that merely contains the
            // search text beats one sharing only the discipline code; with several hits the list
            // order decides.
            var anyMatch = worksetNames.FirstOrDefault(w => w.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (anyMatch != null) return anyMatch;

            // Дисциплина сравнивается с учётом транслита: «АР» и «AR» — одно и то же.
            var disc = ExtractDiscipline(name);
            if (disc != null)
            {
                // Each candidate is re-tokenized here, so the cost grows with the number of names
                // times their length.
                var byDisc = worksetNames.FirstOrDefault(w => ExtractDiscipline(w) == disc);
                if (byDisc != null) return byDisc;
            }
            return null;
        }

        /// <summary>
        /// Каноническое обозначение дисциплины по первому слову имени, совпадающему с одним из
        /// известных написаний (без учёта регистра, русское или латинское).
        /// Слова — непрерывные последовательности букв и цифр.
        /// </summary>
        public static string ExtractDiscipline(string name)
        {
            // Null and empty names have no discipline; the tokenizer is never run on them.
            if (string.IsNullOrEmpty(name)) return null;
            // The first token found in the table decides, so "AR_KR" yields "АР" even though "KR"
            // also appears.
            foreach (var tok in Tokenize(name))
                if (VariantToCanon.TryGetValue(tok, out var canon)) return canon;
            return null;
        }

        /// <summary>
        /// Any character that is not a letter or digit splits tokens, so "1.1_КО_АСОУЭ" gives "1",
        /// "1", "КО" and "АСОУЭ".
        /// </summary>
        private static IEnumerable<string> Tokenize(string name)
        {
            var start = -1;
            for (var i = 0; i < name.Length; i++)
            {
                if (char.IsLetterOrDigit(name[i]))
                {
                    if (start < 0) start = i;
                }
                else if (start >= 0)
                {
                    yield return name.Substring(start, i - start);
                    start = -1;
                }
            }
            // Flushes a token that runs to the end of the string, which no separator closes.
            if (start >= 0) yield return name.Substring(start);
        }

        /// <summary>
        /// Дисциплины: каноническое обозначение и его русское и латинское написания.
        /// Разделы с номером («ОВ1», «ОВ2», «ОВ3») — отдельные дисциплины.
        /// </summary>
        private static readonly (string canon, string[] variants)[] Disciplines =
        {
            ("АР",   new[] { "АР", "AR" }),
            ("КР",   new[] { "КР", "KR" }),
            ("КЖ",   new[] { "КЖ", "KZH" }),
            ("КМ",   new[] { "КМ", "KM" }),
            ("ОВ1",  new[] { "ОВ1", "OV1" }),
            ("ОВ2",  new[] { "ОВ2", "OV2" }),
            ("ОВ3",  new[] { "ОВ3", "OV3" }),
            ("ОВ",   new[] { "ОВ", "OV" }),
            ("ХС",   new[] { "ХС", "HS", "KHS" }),
            ("ВК",   new[] { "ВК", "VK" }),
            ("ЭОМ",  new[] { "ЭОМ", "EOM" }),
            ("АУПТ", new[] { "АУПТ", "AUPT" }),
            ("АПТ",  new[] { "АПТ", "APT" }),
            ("СПЗ",  new[] { "СПЗ", "SPZ" }),
            ("ЭС",   new[] { "ЭС", "ES" }),
            ("СС",   new[] { "СС", "SS" })
        };

        /// <summary>
        /// Built once per type load; later changes to the discipline table have no effect.
        /// </summary>
        private static readonly Dictionary<string, string> VariantToCanon = BuildVariantMap();

        private static Dictionary<string, string> BuildVariantMap()
        {
            // Case-insensitive keys let "ar", "Ar" and "AR" all find "АР".
            var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // If a spelling appeared under two canons, the later entry would silently overwrite
            // the earlier one.
            foreach (var (canon, variants) in Disciplines)
                foreach (var v in variants)
                    map[v] = canon;
            return map;
        }
    }
}
