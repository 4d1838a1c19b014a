using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Levels
{
    /// <summary>
    /// Планирование синхронизации уровней шаблона с моделью — без Revit API, чтобы тестировалось
    /// без Revit.
    /// </summary>
    public static class LevelPlanner
    {
        /// <summary>
        /// Для каждого уровня шаблона — идентификатор существующего уровня на той же отметке
        /// или null. Каждый существующий уровень сопоставляется не более одного раза; ближайшая
        /// отметка важнее, при равной предпочитается уровень с совпадающим именем.
        /// </summary>
        public static IReadOnlyList<long?> MatchByElevation(
            IReadOnlyList<LevelSnapshot> sourceLevels,
            IReadOnlyList<LevelSnapshot> existingLevels)
        {
            // Empty lists are allowed and give all nulls or an empty result; only null throws.
            if (sourceLevels == null) throw new ArgumentNullException(nameof(sourceLevels));
            if (existingLevels == null) throw new ArgumentNullException(nameof(existingLevels));

            // Ids used by earlier source rows are skipped, so source order decides who gets a
            // contested level.
            var taken = new HashSet<long>();
            var result = new List<long?>(sourceLevels.Count);

            foreach (var source in sourceLevels)
            {
                var match = existingLevels
                    .Where(e => !taken.Contains(e.Id))
                    .Where(e => LevelElevationFormat.SameElevation(e.ElevationMeters, source.ElevationMeters))
                    .OrderBy(e => Math.Abs(e.ElevationMeters - source.ElevationMeters))
                    .ThenByDescending(e => NamesMatch(e.Name, source.Name))
                    .FirstOrDefault();

                if (match == null)
                {
                    result.Add(null);
                }
                else
                {
                    taken.Add(match.Id);
                    result.Add(match.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Действие для одной строки: выбран существующий уровень — обновление; иначе создание,
        /// если отметка не занята ни существующим, ни уже запланированным уровнем.
        /// </summary>
        public static LevelPlanAction Decide(
            double elevationMeters,
            long? selectedExistingId,
            IReadOnlyList<LevelSnapshot> existingLevels,
            IReadOnlyCollection<double> plannedElevations)
        {
            // An explicit selection always means update, even if the elevation is occupied by
            // another level.
            if (selectedExistingId.HasValue) return LevelPlanAction.Update;

            var occupied = existingLevels.Any(e =>
                LevelElevationFormat.SameElevation(e.ElevationMeters, elevationMeters));
            // Planned elevations should not include this row's own value, or every new level would
            // be blocked.
            var duplicate = plannedElevations.Any(e =>
                LevelElevationFormat.SameElevation(e, elevationMeters));

            return occupied || duplicate ? LevelPlanAction.Blocked : LevelPlanAction.Create;
        }

        /// <summary>Уровень, стоящий на этой отметке сегодня, — если есть.</summary>
        public static LevelSnapshot FindByElevation(
            IReadOnlyList<LevelSnapshot> existingLevels, double elevationMeters) =>
            existingLevels.FirstOrDefault(e =>
                LevelElevationFormat.SameElevation(e.ElevationMeters, elevationMeters));

        /// <summary>
        /// Имена сравниваются без регистра и концевых пробелов: различие вида «Уровень 1» и
        /// «уровень 1» — не повод переименовывать.
        /// </summary>
        public static bool NamesMatch(string current, string source) =>
            string.Equals((current ?? string.Empty).Trim(), (source ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Уникальное имя: к занятому имени добавляется номер в скобках.
        /// </summary>
        public static string MakeUniqueName(string desired, IEnumerable<string> usedNames)
        {
            // Comparison ignores case and surrounding spaces, matching NamesMatch.
            var used = new HashSet<string>(usedNames.Select(n => (n ?? string.Empty).Trim()),
                StringComparer.OrdinalIgnoreCase);

            var baseName = (desired ?? string.Empty).Trim();
            // A blank desired name falls back to the fixed base name before uniqueness is checked.
            if (baseName.Length == 0) baseName = "Уровень";
            if (!used.Contains(baseName)) return baseName;

            // Numbering starts at 2, so the second copy of "Уровень 1" becomes "Уровень 1 (2)";
            // after 998 tries a random six-hex suffix is used instead.
            for (var i = 2; i < 1000; i++)
            {
                var candidate = baseName + " (" + i + ")";
                if (!used.Contains(candidate)) return candidate;
            }
            return baseName + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        }
    }

    public sealed class LevelSnapshot
    {
        public LevelSnapshot(long id, string name, double elevationMeters)
        {
            Id = id;
            // Name is never null, so name comparisons need no null check.
            Name = name ?? string.Empty;
            ElevationMeters = elevationMeters;
        }

        public long Id { get; }
        public string Name { get; }
        public double ElevationMeters { get; }
    }
}
