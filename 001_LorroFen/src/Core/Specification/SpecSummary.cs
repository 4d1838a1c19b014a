/*
 * Aggregates planned specification lines into summary rows, one per system, name and unit when
 * grouped by system, otherwise one per name and unit. The rows are then sorted with
 * NaturalComparer. That comparer compares digit runs by numeric value and other characters one at
 * a time under Russian culture rules, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorroFen.Core.Specification
{
    public static class SpecSummary
    {
        public static List<SummaryRow> Build(IEnumerable<ElementPlan> plans, bool bySystem)
        {
            var map = new Dictionary<string, SummaryRow>(StringComparer.Ordinal);
            foreach (var plan in plans)
            {
                // Skipped plans contribute nothing, and neither do lines with empty names below.
                if (plan.Status == PlanStatus.Skipped) continue;
                var system = bySystem ? (plan.Element.SystemName ?? string.Empty) : null;
                foreach (var line in plan.Lines)
                {
                    if (string.IsNullOrEmpty(line.Name)) continue;
                    var key = system + "\u0001" + line.Name + "\u0001" + line.Unit;
                    if (!map.TryGetValue(key, out var row))
                    {
                        row = new SummaryRow { System = system, Name = line.Name, Unit = line.Unit };
                        map[key] = row;
                    }
                    // A null quantity counts as zero. Rounding to 6 decimals after each addition
                    // keeps float drift from building up, so 0.1 plus 0.2 is stored as 0.3.
                    row.Quantity = Math.Round(row.Quantity + (line.Quantity ?? 0d), 6);
                    // Each element id is listed once per row, even when the element contributes
                    // several lines to it.
                    if (!row.ElementIds.Contains(plan.Element.Id))
                        row.ElementIds.Add(plan.Element.Id);
                }
            }
            var natural = NaturalComparer.Instance;
            return map.Values
                .OrderBy(r => r.System ?? string.Empty, natural)
                .ThenBy(r => r.Name, natural)
                .ThenBy(r => r.Unit, StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>Сортировка с учётом чисел: «ВД 1 … ВД 10 … ВД 2» → «1, 2, 10».</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();
        private static readonly CompareInfo Culture = CultureInfo.GetCultureInfo("ru-RU").CompareInfo;

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts before any string.
            if (x == null) return -1;
            if (y == null) return 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    // Leading zeros are stripped and lengths are compared before digits, so runs
                    // of any length work without numeric parsing. For example, "ВД 2" comes before
                    // "ВД 10", and "007" equals "7".
                    var dx = x.Substring(si, i - si).TrimStart('0');
                    var dy = y.Substring(sj, j - sj).TrimStart('0');
                    if (dx.Length != dy.Length) return dx.Length.CompareTo(dy.Length);
                    int cmp = string.CompareOrdinal(dx, dy);
                    if (cmp != 0) return cmp;
                }
                else
                {
                    int cmp = Culture.Compare(x[i].ToString(), y[j].ToString(), CompareOptions.IgnoreCase);
                    if (cmp != 0) return cmp;
                    i++;
                    j++;
                }
            }
            // When one string runs out, the one with fewer characters left sorts first, so "ВД"
            // precedes "ВД 1".
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
