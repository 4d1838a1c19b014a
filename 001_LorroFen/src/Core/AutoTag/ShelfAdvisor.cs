/*
 * Recommends new shelf lengths by scanning step-aligned candidate lengths across the range of
 * required widths. Each candidate is scored by how many labels it would hold that otherwise have
 * no shelf, or only one at least a step longer. Fit supplies, per label, the shortest existing
 * shelf that holds it. It is rerun each round because every accepted length joins the shelf list,
 * steering later rounds elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.AutoTag
{
    public sealed class ShelfSuggestion
    {
        public double Length { get; set; }
        public int Count { get; set; }
        public int Overflow { get; set; }
    }

    /// <summary>
    /// 注記の文字幅と既存の棚長から、新しい棚長の候補を推薦する。
    ///
    /// 候補棚長 L ごと（最短の required から最長の required まで刻み幅で走査）:
    ///   1. 各文字幅に余白を足して required とする。
    ///   2. 既存の棚長とほぼ同じ L は候補にしない。
    ///   3. required ≤ L の注記のうち、収まる既存棚が無いもの（Overflow）と、
    ///      収まる最小の既存棚が L より刻み幅以上長いものを数える。
    ///   4. 数が下限以上で最多の L を採用する。
    /// 採用した L を既存棚に加えて、次の候補を繰り返し探す。
    /// </summary>
    public static class ShelfAdvisor
    {
        /// <summary>
        /// 推薦棚を最大 <paramref name="maxSuggestions"/> 件返す。
        /// 見つかった棚は既存扱いにして次の候補を探す。
        /// </summary>
        /// <param name="textWidths">各注記の文字幅 (mm)</param>
        /// <param name="shelves">既存の棚長集合</param>
        /// <param name="marginMm">余白 (mm)</param>
        /// <param name="stepMm">刻み (mm)</param>
        /// <param name="minCount">推薦に必要な最低注記数</param>
        /// <param name="maxSuggestions">返す最大件数</param>
        /// <returns>推薦リスト（見つかった順）。空＝成立する棚なし</returns>
        public static List<ShelfSuggestion> Suggest(
            IReadOnlyCollection<double> textWidths,
            IReadOnlyCollection<double> shelves,
            double marginMm = 1.0, double stepMm = 5.0,
            int minCount = 5, int maxSuggestions = 3)
        {
            var results = new List<ShelfSuggestion>();
            if (textWidths.Count == 0) return results;
            var shelfList = shelves.ToList();
            // Each width becomes its required length by adding the margin once; every later
            // comparison uses these.
            var required = textWidths.Select(w => w + marginMm).ToList();

            for (int n = 0; n < maxSuggestions; n++)
            {
                var need = required.Select(x => Fit(x, shelfList)).ToList();
                ShelfSuggestion pass = null;

                double needMax = required.Max();
                // Candidates start at the first step multiple at or above the shortest
                // requirement: required 13 and 19 with step 5 give L = 15 and 20.
                double start = Math.Ceiling(required.Min() / stepMm) * stepMm;
                for (double L = start; L <= Math.Ceiling(needMax / stepMm) * stepMm + 1e-9; L += stepMm)
                {
                    // 既存の棚長とほぼ同じ長さは推薦しない
                    if (shelfList.Any(s => Math.Abs(s - L) < 0.5)) continue;

                    int count = 0, overflow = 0;
                    for (int i = 0; i < required.Count; i++)
                    {
                        if (required[i] > L) continue;
                        // No existing shelf holds this label, so it counts toward both totals.
                        if (need[i] == null) { count++; overflow++; continue; }
                        // Example: existing shelf 30, L 15, step 5 gives 30 - 15 = 15, at least 5,
                        // so the label counts; a 17 shelf would give 2 and not count.
                        if (need[i].Value - L >= stepMm - 1e-9) count++;
                    }
                    if (count >= minCount)
                    {
                        // Strict greater keeps the shortest L among ties.
                        if (pass == null || count > pass.Count)
                            pass = new ShelfSuggestion { Length = L, Count = count, Overflow = overflow };
                    }
                }

                if (pass == null) break;
                results.Add(pass);
                // 次の案は既に出した棚を既存扱いにして別の刻み位置を探す
                shelfList.Add(pass.Length);
            }
            return results;
        }

        /// <summary>need 以上で最小の棚。</summary>
        private static double? Fit(double need, List<double> shelves)
        {
            // Stays null when no shelf is long enough, including when the list is empty.
            double? best = null;
            foreach (var s in shelves)
            {
                if (s < need) continue;
                if (best == null || s < best) best = s;
            }
            return best;
        }
    }
}
