/*
 * Builds the text shown before distributing by template from a WorksetRulePlan. Headline gives one
 * line, Summary gives short counts without workset names, and Details lists per-workset
 * breakdowns. Each method reads only the plan's counters and dictionaries and never changes them.
 * Numbers go through N, so they follow the current culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Текст отчёта перед разнесением по шаблону: шапка, короткая сводка и
    /// развёрнутые строки — отдельно.
    /// </summary>
    public static class WorksetRulePlanReport
    {
        public static string Headline(WorksetRulePlan plan)
        {
            // With an empty Moves list the headline reports that everything matched is already
            // placed, even when other counters are non-zero.
            return plan.Moves.Count > 0
                ? "К переносу по правилам: " + N(plan.Moves.Count)
                : "Все элементы, подошедшие под правила, уже в своих наборах";
        }

        /// <summary>Что получилось и что не тронуто — без имён наборов.</summary>
        public static string Summary(WorksetRulePlan plan)
        {
            var lines = new List<string>();
            // Zero counts are left out, except the unmatched line, which is always the last line.
            if (plan.AlreadyInPlace > 0)
                lines.Add("Уже на месте: " + N(plan.AlreadyInPlace));
            if (plan.Locked > 0)
                lines.Add("Нельзя перенести (группы, занятые наборы): " + N(plan.Locked));
            if (plan.MissingWorksets.Count > 0)
            {
                // The number of missing worksets is a plain concatenation, while the element total
                // under it, a sum over all missing worksets, goes through N.
                lines.Add("Наборов из шаблона нет в модели: " + plan.MissingWorksets.Count
                    + ", их элементов: " + N(plan.MissingWorksets.Values.Sum()));
            }
            lines.Add("Не подошли ни под одно правило: " + N(plan.Unmatched));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Разбивка по наборам: сколько элементов подошло под правила каждого
        /// набора и каких наборов нет в модели. Строки одного блока идут в
        /// алфавитном порядке.
        /// </summary>
        public static string Details(WorksetRulePlan plan, IReadOnlyDictionary<long, int> movesTargets = null)
        {
            var lines = new List<string>();
            // An empty dictionary leaves out the whole block, header included.
            if (plan.MatchedByWorkset.Count > 0)
            {
                lines.Add("Подошло под правила набора:");
                foreach (var pair in plan.MatchedByWorkset.OrderBy(
                    p => p.Key, System.StringComparer.CurrentCultureIgnoreCase))
                {
                    lines.Add("  " + pair.Key + " — " + N(pair.Value));
                }
            }
            if (plan.MissingWorksets.Count > 0)
            {
                // The blank line separates the two blocks. When the first block is absent, the
                // text starts with it.
                lines.Add(string.Empty);
                lines.Add("Нет в модели (элементы останутся на месте):");
                foreach (var pair in plan.MissingWorksets.OrderBy(
                    p => p.Key, System.StringComparer.CurrentCultureIgnoreCase))
                {
                    lines.Add("  " + pair.Key + " — " + N(pair.Value));
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The "N0" format adds group separators and no decimals, so 12345 becomes "12,345" under
        /// en-US.
        /// </summary>
        private static string N(int value) => value.ToString("N0", CultureInfo.CurrentCulture);
    }
}
