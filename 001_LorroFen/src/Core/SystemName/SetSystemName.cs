/*
 * Turns the system names of one element into a single string to write, driven by a table of prefix
 * rows held in SetSystemNameSettings. Normalize must run on loaded settings first: it moves v1
 * fields into the Systems table through Migrate and guarantees non-null, trimmed Prefix and Pair
 * values, which Build reads without null checks. Build trims and deduplicates the names, matches
 * each one to the table row with the longest fitting prefix and adds the paired counterpart with
 * the same ending. It then places or drops names not in the table and sorts everything by row.
 * Every decision is logged as a SystemNameStep for the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LorroFen.Core.SystemName
{
    /// <summary>
    /// Строка таблицы систем — задача «Имя системы» без Revit.
    ///
    /// Имя системы узнаётся по самому длинному подошедшему префиксу таблицы; если у строки есть пара,
    /// в результат добавляется и парная система с тем же окончанием. Имена не из таблицы
    /// идут в конец или отбрасываются.
    /// </summary>
    public class SystemRule
    {
        /// <summary>
        /// Префикс, по которому имя системы узнаётся.
        /// </summary>
        public string Prefix { get; set; } = "";

        /// <summary>
        /// Парный префикс: к имени с префиксом <see cref="Prefix"/> добавляется то же имя с этим
        /// префиксом, и наоборот.
        /// </summary>
        public string Pair { get; set; } = "";
    }

    /// <summary>Пара подача/обратка в формате настроек версии 1.</summary>
    public class SystemPair
    {
        /// <summary>
        /// Migrate trims both sides and drops any pair where either side is empty.
        /// </summary>
        public string Supply { get; set; } = "";
        public string Return { get; set; } = "";
    }

    /// <summary>Сохраняемые настройки команды «Имя системы».</summary>
    public class SetSystemNameSettings
    {
        /// <summary>
        /// Normalize migrates any settings whose Version is below this value.
        /// </summary>
        public const int CurrentVersion = 2;

        /// <summary>
        /// There is no initializer, so a deserialized file without Version, or a plain constructor
        /// call, gets 0 and is treated as v1 by Normalize.
        /// </summary>
        public int Version { get; set; }
        public SystemNameSource Source { get; set; }
        public SystemNameScope Scope { get; set; }
        public string TargetParameterName { get; set; } = "ADSK_Система_Имя";
        public string SourceParameterName { get; set; } = "";
        /// <summary>
        /// Row order matters: the row index sets the output order, and it is the value stored in
        /// UsedRules and shown 1-based in step texts.
        /// </summary>
        public List<SystemRule> Systems { get; set; } = new List<SystemRule>();

        /// <summary>
        /// Не писать имена систем, которых нет в таблице префиксов, если у элемента есть системы из таблицы.
        /// </summary>
        public bool DropUnknownSystems { get; set; } = true;
        /// <summary>
        /// Build joins names with this value; Normalize replaces only null, so an empty string
        /// joins names with nothing between them.
        /// </summary>
        public string Separator { get; set; } = " ";
        /// <summary>
        /// Removes whitespace followed by digits at the end of a name, so "В1 2" becomes "В1" while
        /// "Т12" is left alone.
        /// </summary>
        public bool StripTrailingNumber { get; set; } = true;
        /// <summary>
        /// Normalize restores the defaults only when this is null; an empty list stays empty.
        /// </summary>
        public List<string> PlumbingNestedKeywords { get; set; } = DefaultKeywords();

        // v1 — только для чтения старых настроек; Normalize переносит их и обнуляет.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<SystemPair> SystemPairs { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> SewerPrefixes { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> PrioritySubstrings { get; set; }
        /// <summary>
        /// This is nullable so a file without it leaves the DropUnknownSystems default in place
        /// during migration.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? FilterUnpairedSystems { get; set; }

        /// <summary>
        /// Stamping CurrentVersion keeps Normalize from running the v1 migration on fresh settings.
        /// </summary>
        public static SetSystemNameSettings CreateDefault()
        {
            return new SetSystemNameSettings { Version = CurrentVersion, Systems = DefaultSystems() };
        }

        /// <summary>
        /// A new list is built on every call, so callers may change it without affecting later
        /// defaults. Only the Т1, Х1 and Х3 rows have pairs.
        /// </summary>
        public static List<SystemRule> DefaultSystems()
        {
            return new List<SystemRule>
            {
                new SystemRule { Prefix = "К" },
                new SystemRule { Prefix = "В" },
                new SystemRule { Prefix = "Т1", Pair = "Т2" },
                new SystemRule { Prefix = "Т3" },
                new SystemRule { Prefix = "Т4" },
                new SystemRule { Prefix = "Х1", Pair = "Х2" },
                new SystemRule { Prefix = "Х3", Pair = "Х4" },
            };
        }

        public static List<string> DefaultKeywords()
        {
            return new List<string> { "смесител", "отвод 90", "подводка" };
        }

        /// <summary>Канон: пробелы убраны, настройки v1 перенесены.</summary>
        public SetSystemNameSettings Normalize()
        {
            // FilterUnpairedSystems overrides DropUnknownSystems only when the old file actually
            // contained it.
            if (Version < CurrentVersion)
            {
                Systems = Migrate(SystemPairs, SewerPrefixes, PrioritySubstrings);
                if (FilterUnpairedSystems.HasValue) DropUnknownSystems = FilterUnpairedSystems.Value;
                Version = CurrentVersion;
            }
            // The v1 fields are cleared even for v2 files, so WhenWritingNull keeps them out of
            // saved JSON.
            SystemPairs = null;
            SewerPrefixes = null;
            PrioritySubstrings = null;
            FilterUnpairedSystems = null;

            // Each row is rebuilt with trimmed values. A row with an empty prefix but a pair is
            // promoted, so { "", "Т2" } becomes { "Т2", "" }, and rows with both sides empty are
            // removed.
            Systems = (Systems ?? new List<SystemRule>())
                .Select(r => new SystemRule { Prefix = (r.Prefix ?? "").Trim(), Pair = (r.Pair ?? "").Trim() })
                .Select(r => r.Prefix.Length == 0 ? new SystemRule { Prefix = r.Pair } : r)
                .Where(r => r.Prefix.Length > 0).ToList();
            PlumbingNestedKeywords = (PlumbingNestedKeywords ?? DefaultKeywords())
                .Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
            // Only null becomes empty here; an empty name remains empty.
            TargetParameterName = (TargetParameterName ?? "").Trim();
            SourceParameterName = (SourceParameterName ?? "").Trim();
            if (Separator == null) Separator = " ";
            return this;
        }

        /// <summary>
        /// v1 → v2: префиксы канализации и пары подача/обратка собираются в таблицу в порядке
        /// приоритетных подстрок v1, остальные строки — за ними.
        /// Дефолтный набор v1 («Т1→Т2, Х1→Х2, Х3→Х4», канализация К, приоритет К, В, Т, Г)
        /// заменяется дефолтным v2.
        /// </summary>
        internal static List<SystemRule> Migrate(List<SystemPair> pairs, List<string> sewer, List<string> priority)
        {
            // Settings without any v1 table data get the v2 default table.
            if (pairs == null && sewer == null && priority == null) return DefaultSystems();
            var validPairs = (pairs ?? new List<SystemPair>())
                .Select(p => new SystemPair { Supply = (p.Supply ?? "").Trim(), Return = (p.Return ?? "").Trim() })
                .Where(p => p.Supply.Length > 0 && p.Return.Length > 0).ToList();
            // пара с точками на концах («Т1.→Т2.») отбрасывается, если есть та же пара без точек.
            validPairs = validPairs.Where(p => !p.Supply.EndsWith(".") || !p.Return.EndsWith(".")
                || !validPairs.Any(q => Same(q.Supply, p.Supply.TrimEnd('.')) && Same(q.Return, p.Return.TrimEnd('.')))).ToList();
            var sewerV1 = (sewer ?? new List<string>()).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            var priorityV1 = (priority ?? new List<string>()).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // The comparison uses the default comparer, so the old default set is recognised only
            // with exactly this order and letter case.
            if (validPairs.Select(p => p.Supply + "→" + p.Return).SequenceEqual(new[] { "Т1→Т2", "Х1→Х2", "Х3→Х4" })
                && sewerV1.SequenceEqual(new[] { "К" })
                && priorityV1.SequenceEqual(new[] { "К", "В", "Т", "Г" })) return DefaultSystems();
            // Sewer prefixes become unpaired rows placed ahead of the supply/return pairs. This is
            // the order used within each priority group and for the leftovers.
            var rules = sewerV1.Select(s => new SystemRule { Prefix = s })
                .Concat(validPairs.Select(p => new SystemRule { Prefix = p.Supply, Pair = p.Return })).ToList();
            var result = new List<SystemRule>();
            foreach (var p in priorityV1)
            {
                // Contains compares by reference because SystemRule does not override Equals, so a
                // row placed by an earlier priority string is never added twice.
                var group = rules.Where(c => !result.Contains(c) && c.Prefix.StartsWith(p, StringComparison.OrdinalIgnoreCase)).ToList();
                if (group.Count > 0) result.AddRange(group);
                else if (!result.Any(r => Same(r.Prefix, p))) result.Add(new SystemRule { Prefix = p });
            }
            // Rows that no priority string matched keep their relative order at the end.
            result.AddRange(rules.Where(c => !result.Contains(c)));
            return result;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Один шаг расчёта для отчёта: вид шага и его текст.
    /// </summary>
    public class SystemNameStep
    {
        public SystemNameStep(string kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public string Kind { get; }
        public string Text { get; }
    }

    /// <summary>Результат расчёта — для записи и для окошка.</summary>
    public class SystemNameResult
    {
        /// <summary>
        /// Stays empty when the element has no usable names.
        /// </summary>
        public string Value { get; set; } = "";
        public List<SystemNameStep> Steps { get; } = new List<SystemNameStep>();

        /// <summary>Номера строк таблицы, узнавших хотя бы одно имя.</summary>
        public HashSet<int> UsedRules { get; } = new HashSet<int>();
    }

    public static class SystemNameBuilder
    {
        /// <summary>
        /// At least one whitespace character is required before the digits, so a number fused to
        /// the prefix is never removed.
        /// </summary>
        private static readonly Regex TrailingNumber = new Regex(@"\s+\d+$", RegexOptions.Compiled);

        public static string StripNumber(string name)
        {
            // The input is trimmed before the regex runs, so the result has no trailing whitespace
            // left over from the removed number.
            return TrailingNumber.Replace(name.Trim(), "");
        }

        /// <summary>
        /// Имя начинается с префикса, и за префиксом граница: после цифры — не цифра,
        /// после буквы — не буква.
        /// </summary>
        public static bool StartsWithPrefix(string name, string prefix)
        {
            // Matching ignores case. With prefix "Т1", "Т1 Сан" matches but "Т12" does not. With
            // prefix "К", "К1" matches but "Кан" does not. A prefix ending in a symbol such as "."
            // accepts any next character.
            if (prefix.Length == 0 || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            if (name.Length == prefix.Length) return true;
            var last = prefix[prefix.Length - 1];
            var next = name[prefix.Length];
            if (char.IsDigit(last)) return !char.IsDigit(next);
            return !char.IsLetter(last) || !char.IsLetter(next);
        }

        /// <summary>Все имена одного элемента → одно длинное имя для записи.</summary>
        public static SystemNameResult Build(IEnumerable<string> systemNames, SetSystemNameSettings settings)
        {
            var result = new SystemNameResult();
            var names = new List<string>();
            foreach (var raw in systemNames)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var name = raw.Trim();
                if (settings.StripTrailingNumber)
                {
                    var stripped = StripNumber(name);
                    // A "Номер" step is logged only when stripping actually changed the name.
                    if (stripped.Length > 0 && stripped != name)
                    {
                        result.Steps.Add(new SystemNameStep("Номер", name + " → " + stripped));
                        name = stripped;
                    }
                }
                // Duplicates are checked after stripping and ignoring case, so "В1 1" and "В1 2"
                // collapse into one "В1", keeping the first spelling.
                if (!Contains(names, name)) names.Add(name);
            }

            // With nothing left, Value stays empty, UsedRules stays empty and the only step is
            // "Пусто".
            if (names.Count == 0)
            {
                result.Steps.Add(new SystemNameStep("Пусто", "Элемент не в системе — параметр не заполняется"));
                return result;
            }

            var rules = settings.Systems;
            // Единица — имя и номер строки таблицы; внутри строки подача (0) раньше обратки (1).
            var items = new List<Item>();
            var others = new List<string>();

            foreach (var name in names)
            {
                // Names that fit no row are collected separately and handled after all known names
                // are placed.
                var match = Match(name, rules);
                if (match == null)
                {
                    others.Add(name);
                    continue;
                }
                result.UsedRules.Add(match.Index);
                // Side 1 means the name matched the row's Pair column, so it sorts after the row's
                // Prefix side.
                items.Add(new Item(name, match.Index, match.IsPair ? 1 : 0));
                var rule = rules[match.Index];
                if (rule.Pair.Length > 0)
                {
                    // Example: row Т1/Т2 and name "Т1 Сан". The suffix is " Сан" and the added
                    // counterpart is "Т2 Сан" on side 1. The counterpart uses the table's spelling
                    // of the other prefix.
                    var suffix = name.Substring(match.Prefix.Length);
                    var other = (match.IsPair ? rule.Prefix : rule.Pair) + suffix;
                    // If the element already has the counterpart, nothing is added here, because
                    // that name gets its own item on its own iteration.
                    if (!Contains(names, other))
                    {
                        items.Add(new Item(other, match.Index, match.IsPair ? 0 : 1));
                        result.Steps.Add(new SystemNameStep("Пара",
                            $"{name} → добавлена {other} (строка {match.Index + 1})"));
                    }
                }
            }
            if (others.Count > 0)
            {
                var joined = string.Join(", ", others);
                // Unknown names are dropped only when at least one known name exists. Without any,
                // they are always written, whatever DropUnknownSystems says.
                if (items.Count > 0 && settings.DropUnknownSystems)
                {
                    result.Steps.Add(new SystemNameStep("Не из таблицы", joined + " — не пишется"));
                }
                else
                {
                    result.Steps.Add(new SystemNameStep("Не из таблицы",
                        items.Count > 0 ? joined + " — в конце" : joined + " — других систем нет, пишется как есть"));
                    // Using Order = rules.Count puts unknown names after every table row.
                    items.AddRange(others.Select(n => new Item(n, rules.Count, 0)));
                }
            }

            // Items sort by table row, then supply before return, then by NaturalComparer. This
            // lets "Сан 2" come before "Сан 10" within the same row and side.
            var ordered = items.OrderBy(i => i.Order).ThenBy(i => i.Side)
                .ThenBy(i => i.Name, NaturalComparer.Instance).ToList();
            var unique = new List<string>();
            // The same name can appear more than once among the items, so duplicates are removed
            // ignoring case, keeping the first one in sorted order.
            foreach (var item in ordered) if (!Contains(unique, item.Name)) unique.Add(item.Name);
            if (unique.Count > 1) result.Steps.Add(new SystemNameStep("Порядок", "по строкам таблицы, внутри пары — подача, потом обратка"));

            // The ?? fallback covers settings that were never passed through Normalize.
            result.Value = string.Join(settings.Separator ?? " ", unique);
            return result;
        }

        private sealed class Item
        {
            public Item(string name, int order, int side)
            {
                Name = name;
                Order = order;
                Side = side;
            }

            public string Name { get; }
            public int Order { get; }
            public int Side { get; }
        }

        /// <summary>Узнанное имя: строка таблицы, префикс и узнан ли он парным; длинный перебивает короткий.</summary>
        private sealed class RuleMatch
        {
            public RuleMatch(int index, string prefix, bool isPair)
            {
                Index = index;
                Prefix = prefix;
                IsPair = isPair;
            }

            public int Index { get; }
            public string Prefix { get; }
            public bool IsPair { get; }
        }

        /// <summary>
        /// Both columns of every row are tried. A longer prefix wins, so for "Т1" a row "Т1" beats
        /// a row "Т". On equal length, the earlier row wins, and within a row the Prefix column
        /// wins because the check uses strict greater-than.
        /// </summary>
        private static RuleMatch Match(string name, IReadOnlyList<SystemRule> rules)
        {
            RuleMatch best = null;
            // The index is declared outside the loop because the local Try function reads it to
            // record the current row.
            var i = 0;
            void Try(string prefix, bool isPair)
            {
                if (prefix.Length == 0 || !StartsWithPrefix(name, prefix)) return;
                if (best == null || prefix.Length > best.Prefix.Length) best = new RuleMatch(i, prefix, isPair);
            }
            for (; i < rules.Count; i++)
            {
                Try(rules[i].Prefix, false);
                Try(rules[i].Pair, true);
            }
            return best;
        }

        private static bool Contains(List<string> list, string value)
        {
            return list.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>«Сан 2 этаж» раньше «Сан 10» — обычное сравнение строк поставило бы наоборот.</summary>
        private sealed class NaturalComparer : IComparer<string>
        {
            public static readonly NaturalComparer Instance = new NaturalComparer();

            /// <summary>
            /// Digit runs are compared as numbers without parsing them, so long runs cannot
            /// overflow. Leading zeros are dropped, a shorter run is smaller, and equal lengths
            /// compare by ordinal, so "007" equals "7". Other characters compare one at a time with
            /// culture rules, ignoring case.
            /// </summary>
            public int Compare(string x, string y)
            {
                x = x ?? "";
                y = y ?? "";
                int i = 0, j = 0;
                while (i < x.Length && j < y.Length)
                {
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        int xs = i, ys = j;
                        while (i < x.Length && char.IsDigit(x[i])) i++;
                        while (j < y.Length && char.IsDigit(y[j])) j++;
                        var xn = x.Substring(xs, i - xs).TrimStart('0');
                        var yn = y.Substring(ys, j - ys).TrimStart('0');
                        if (xn.Length != yn.Length) return xn.Length.CompareTo(yn.Length);
                        var c = string.CompareOrdinal(xn, yn);
                        if (c != 0) return c;
                    }
                    else
                    {
                        var c = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                        if (c != 0) return c;
                        i++;
                        j++;
                    }
                }
                // When one string runs out first, the one with fewer characters left sorts
                // earlier, so "Т1" comes before "Т1 А".
                return (x.Length - i).CompareTo(y.Length - j);
            }
        }
    }
}
