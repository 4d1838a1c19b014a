using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Specification
{
    /// <summary>
    /// Подбор мерных отрезков сортамента для заданной длины сегмента.
    /// Чистая логика без Revit. Длины в мм, подбор идёт по сетке 10 мм.
    /// </summary>
    public static class PieceLengthPlanner
    {
        const double StepMm = 10d;
        /// <summary>
        /// Потолок длины сегмента. Подбор решается динамикой по длинам, поэтому
        /// без потолка очень длинный сегмент потребовал бы огромного числа ячеек.
        /// </summary>
        public const double MaxSegmentMm = 500000d;

        /// <summary>
        /// Returns null when no usable length remains, when the segment is not positive (NaN
        /// included) or when it exceeds MaxSegmentMm; callers report this as a failure.
        /// </summary>
        public static PiecePlan Plan(double segmentMm, IEnumerable<double> lengthsMm, PieceMode mode, double jointCostMm = 300d)
        {
            // Lengths under one grid step are dropped; duplicates go and the longest comes first,
            // so units[0] is the longest piece.
            var lengths = lengthsMm.Where(l => l >= StepMm).Distinct().OrderByDescending(l => l).ToList();
            if (lengths.Count == 0 || !(segmentMm > 0) || segmentMm > MaxSegmentMm)
            {
                return null;
            }
            if (mode == PieceMode.SingleLength)
            {
                PiecePlan best = null;
                var bestCost = double.MaxValue;
                foreach (var l in lengths)
                {
                    // The 1e-9 keeps an exact multiple from rounding up one piece too many: 3000
                    // over 1000 gives 3, not 4.
                    var n = (int)Math.Ceiling(segmentMm / l - 1e-9);
                    var waste = n * l - segmentMm;
                    // Each piece costs jointCostMm on top of the leftover. For a 2600 segment with
                    // 3000 and 1000, one 3000 costs 400 + 300 = 700 and three 1000s cost 400 + 900
                    // = 1300.
                    var cost = waste + jointCostMm * n;
                    // Only a strictly lower cost wins, so on a tie the longer length, seen first,
                    // stays.
                    if (cost < bestCost - 1e-6)
                    {
                        bestCost = cost;
                        best = new PiecePlan(new[] { new PiecePart(l, n) }, Math.Max(0, waste));
                    }
                }
                return best;
            }
            // Lengths that are not a multiple of 10 are rounded to the grid here, while the result
            // below reports the true lengths.
            var units = lengths.Select(l => (int)Math.Round(l / StepMm)).ToArray();   // длины в сетке 10 мм
            var cap = (int)Math.Ceiling(segmentMm / StepMm - 1e-9);   // допуск на погрешность double, как в ветке SingleLength
            // Sums past cap + longest piece never need checking: any plan that long still covers
            // the segment after dropping one longest piece.
            var limit = cap + units[0];                               // ищем до сегмента + самый длинный отрезок
            var count = new int[limit + 1];
            var pick = new int[limit + 1];
            for (var s = 1; s <= limit; s++)
            {
                // count[s] is the fewest pieces that add up to exactly s grid steps; int.MaxValue
                // marks a sum no combination reaches.
                count[s] = int.MaxValue;
                pick[s] = -1;
                for (var i = 0; i < units.Length; i++)
                {
                    var prev = s - units[i];
                    if (prev >= 0 && count[prev] != int.MaxValue && count[prev] + 1 < count[s])
                    {
                        count[s] = count[prev] + 1;
                        pick[s] = i;
                    }
                }
            }
            // Any sum from cap to limit covers the segment. LeastWaste takes the smallest
            // reachable sum; other modes take the fewest pieces, with the smaller sum on a tie.
            var target = -1;
            for (var s = cap; s <= limit; s++)
            {
                if (count[s] == int.MaxValue)
                {
                    continue;
                }
                if (target < 0)
                {
                    target = s;
                    if (mode == PieceMode.LeastWaste)
                    {
                        break;                   // минимальный остаток — первый же достижимый s
                    }
                }
                else if (count[s] < count[target])
                {
                    target = s;
                }
            }
            if (target < 0)
            {
                return null;
            }
            var used = new Dictionary<int, int>();
            // Walking pick back from target recovers the pieces; count[target] is finite, so every
            // pick on the way is a valid index.
            for (var s = target; s > 0;)
            {
                var i = pick[s];
                used[i] = used.TryGetValue(i, out var c) ? c + 1 : 1;
                s -= units[i];
            }
            // Key order follows the longest-first list, so parts come out longest first.
            var parts = used.OrderBy(p => p.Key)
                .Select(p => new PiecePart(lengths[p.Key], p.Value)).ToList();
            var total = parts.Sum(p => p.LengthMm * p.Count);
            return new PiecePlan(parts, Math.Max(0, total - segmentMm));
        }
    }
}
