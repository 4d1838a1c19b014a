/*
 * Finds parallel neighbouring lines that share a size and a system key, where one tag can serve
 * both. Items are grouped by size plus key, and each pair in a group is tested geometrically. Only
 * the later line of a neighbouring pair, by system name and then Id, is marked, so the earliest
 * one keeps its tag.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// Ищет параллельные соседние линии одного размера и одной системы, которым
    /// достаточно одного тега на пару.
    /// </summary>
    public static class ParallelPairs
    {
        /// <summary>
        /// A cross-product limit of 0.05 treats lines within roughly 2.9° as parallel.
        /// </summary>
        private const double ParallelSin = 0.05;

        /// <summary>Имя системы без первого числа, в верхнем регистре.</summary>
        public static string SystemKey(string system)
        {
            if (string.IsNullOrWhiteSpace(system))
            {
                return string.Empty;
            }

            // Only the first run of digits is removed. Example: "ab12cd3" becomes "ABCD3".
            return FirstNumber.Replace(system.Trim(), string.Empty, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Идентификаторы линий, у которых есть соседка с тем же размером и ключом системы,
        /// стоящая раньше по имени системы или, при равных именах, по идентификатору.
        /// </summary>
        public static HashSet<long> FindRedundant(IReadOnlyList<LinearItem> items, double maxGap, double minOverlap = 0.5)
        {
            var redundant = new HashSet<long>();
            var groups = new Dictionary<string, List<LinearItem>>();
            foreach (var item in items)
            {
                string key = SystemKey(item.System);
                // Lines without a system key are never marked redundant.
                if (key.Length == 0)
                {
                    continue;
                }

                // The size and the key are joined with a control character, so neither part can
                // run into the other.
                string groupKey = item.Size + "\u0001" + key;
                if (!groups.TryGetValue(groupKey, out var group))
                {
                    groups[groupKey] = group = new List<LinearItem>();
                }

                group.Add(item);
            }

            foreach (var group in groups.Values)
            {
                foreach (var item in group)
                {
                    foreach (var other in group)
                    {
                        if (ReferenceEquals(item, other))
                        {
                            continue;
                        }

                        // Lines later by ordinal trimmed system name, or with equal names and a
                        // larger Id, are skipped.
                        int order = string.CompareOrdinal(other.System.Trim(), item.System.Trim());
                        if (order > 0 || (order == 0 && other.Id > item.Id))
                        {
                            continue;
                        }

                        if (AreNeighbours(item, other, maxGap, minOverlap))
                        {
                            redundant.Add(item.Id);
                            // One qualifying neighbour is enough, so the remaining pairs are not
                            // checked.
                            break;
                        }
                    }
                }
            }

            return redundant;
        }

        private static bool AreNeighbours(LinearItem a, LinearItem b, double maxGap, double minOverlap)
        {
            var da = a.End - a.Start;
            var db = b.End - b.Start;
            double la = da.Length;
            double lb = db.Length;
            if (la < 1e-6 || lb < 1e-6)
            {
                // Two point-like lines are neighbours when their starts are within maxGap. A point
                // and a real line never are.
                return la < 1e-6 && lb < 1e-6 && Vec2.Distance(a.Start, b.Start) <= maxGap;
            }

            var unit = da / la;
            if (Math.Abs(Vec2.Cross(unit, db / lb)) > ParallelSin)
            {
                return false;
            }

            var normal = unit.Perp();
            // Both of b's endpoints must lie within maxGap of a's infinite line.
            if (Math.Abs(Vec2.Dot(b.Start - a.Start, normal)) > maxGap
                || Math.Abs(Vec2.Dot(b.End - a.Start, normal)) > maxGap)
            {
                return false;
            }

            double s0 = Vec2.Dot(b.Start - a.Start, unit);
            double s1 = Vec2.Dot(b.End - a.Start, unit);
            // b's span along a is clipped to a's own extent [0, la].
            double overlap = Math.Min(la, Math.Max(s0, s1)) - Math.Max(0, Math.Min(s0, s1));
            // Example: la 10, b spanning 6..14 with lb 8 gives overlap 4, which meets 0.5 × 8.
            return overlap >= minOverlap * Math.Min(la, lb);
        }

        private static readonly Regex FirstNumber = new Regex("\\d+", RegexOptions.Compiled);
    }
}
