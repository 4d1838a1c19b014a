/*
 * Builds ranked lists of distinct existing values for one role, offered as suggestions. For ranks
 * elements by how close they are to the issue: same non-empty family first, then same category,
 * then the rest. ForRole puts every element in the same tier. Both feed Rank, which keeps each
 * distinct value with its best tier and the set of type keys that use it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorroFen.Core.SpecCheck
{
    public static class SpecSuggestions
    {
        public const int DefaultMax = 30;

        public static List<string> For(SpecIssue issue, IEnumerable<ElementFacts> facts, int max = DefaultMax)
        {
            if (issue == null) throw new ArgumentNullException(nameof(issue));
            return Rank(issue.Role, facts, e =>
                string.Equals(e.Family, issue.Family, StringComparison.CurrentCultureIgnoreCase)
                && e.Family.Length > 0 ? 0
                : string.Equals(e.Category, issue.Category, StringComparison.CurrentCultureIgnoreCase) ? 1 : 2,
                max);
        }

        public static List<string> ForRole(SpecRole role, IEnumerable<ElementFacts> facts, int max = DefaultMax)
            => Rank(role, facts, _ => 0, max);

        private static List<string> Rank(SpecRole role, IEnumerable<ElementFacts> facts,
                                         Func<ElementFacts, int> tier, int max)
        {
            // Values compare case-insensitively in the current culture, so "Steel" and "steel"
            // merge and the first spelling met is shown.
            var stats = new Dictionary<string, (int Tier, HashSet<string> Types, string Display)>(
                StringComparer.CurrentCultureIgnoreCase);
            foreach (var e in facts ?? Enumerable.Empty<ElementFacts>())
            {
                var text = TextOf(e.Param(role));
                if (text == null) continue;
                int t = tier(e);
                if (stats.TryGetValue(text, out var cur))
                {
                    cur.Types.Add(e.TypeKey);
                    // The tuple is a value, so the lowered tier has to be written back, while the
                    // HashSet is shared and already updated.
                    stats[text] = (Math.Min(cur.Tier, t), cur.Types, cur.Display);
                }
                else stats[text] = (t, new HashSet<string> { e.TypeKey }, text);
            }
            // Values sort by best tier, then by more distinct types, then alphabetically. A value
            // used by three types in the same family beats one used by ten types elsewhere, and a
            // max of zero or less gives an empty list.
            return stats.Values.OrderBy(s => s.Tier).ThenByDescending(s => s.Types.Count)
                .ThenBy(s => s.Display, StringComparer.CurrentCultureIgnoreCase)
                .Take(max).Select(s => s.Display).ToList();
        }

        private static string TextOf(ParamFact p)
        {
            if (p.Place == ParamPlace.Missing) return null;
            // Text wins over number. Blank text with no number gives null, so that element is
            // skipped.
            if (!string.IsNullOrWhiteSpace(p.Text)) return p.Text.Trim();
            return p.Number?.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
