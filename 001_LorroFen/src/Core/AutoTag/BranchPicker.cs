using System.Collections.Generic;

namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// Выбор участков для тегов внутри одной ветви.
    /// </summary>
    public static class BranchPicker
    {
        /// <summary>
        /// Делит ветвь на равные шаги не длиннее spacing и в каждом шаге выбирает самый
        /// длинный участок не короче minLength. Возвращает индексы выбранных участков.
        /// </summary>
        public static List<int> Pick(IReadOnlyList<double> lengths, double minLength, double spacing)
        {
            var picked = new List<int>();
            if (lengths.Count == 0)
            {
                return picked;
            }

            double total = 0;
            foreach (var l in lengths)
            {
                total += l;
            }
            // Example: total 25 with spacing 10 gives ceil(2.5) = 3 steps of about 8.33. A spacing of
            // zero or less gives a single step.
            int byStep = spacing > 0 ? System.Math.Max(1, (int)System.Math.Ceiling(total / spacing)) : 1;
            double step = total / byStep;

            double covered = 0;
            int cursor = 0;
            for (int s = 0; s < byStep; s++)
            {
                // The last step has no upper bound, so every remaining segment lands in it.
                double center = s == byStep - 1 ? double.MaxValue : step * (s + 1);
                int best = -1;
                // A segment belongs to the step that holds its midpoint; cursor and covered carry
                // over between steps, so each segment is looked at only once.
                while (cursor < lengths.Count && covered + lengths[cursor] / 2 < center)
                {
                    // The strict > keeps the first of equally long segments.
                    if (lengths[cursor] >= minLength
                        && (best < 0 || lengths[cursor] > lengths[best]))
                    {
                        best = cursor;
                    }
                    covered += lengths[cursor];
                    cursor++;
                }

                if (best >= 0)
                {
                    picked.Add(best);
                }
            }

            // Ничего не выбрано, а минимальной длины нет: берём средний участок.
            if (picked.Count == 0 && minLength <= 0)
            {
                // The fallback applies only when minLength is at most zero; otherwise an empty
                // list can be returned.
                picked.Add(lengths.Count / 2);
            }

            return picked;
        }
    }
}
