using System;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Определение роли рабочего набора. Сначала по имени — это быстро и объяснимо,
    /// затем по категориям элементов в нём.
    /// </summary>
    public static class WorksetRoleDetector
    {
        /// <summary>Маркеры имени, по которым набор относится к связям и подложкам.</summary>
        private static readonly string[] LinkMarkers = new[]
        {
            "связ", "link", "rvt", "dwg", "ifc", "nwc", "подлож", "облак", "point", "cloud", "import", "импорт"
        };

        /// <summary>Маркеры имени наборов с уровнями и осями.</summary>
        private static readonly string[] DatumMarkers = new[]
        {
            "уровн", "сетк", "оси", "level", "grid", "axis", "axes"
        };

        /// <summary>
        /// Имена рабочих наборов по умолчанию.
        /// </summary>
        private static readonly string[] DefaultNames = new[]
        {
            "рабочий набор 1", "workset1", "workset 1"
        };

        /// <summary>Роль рабочего набора по имени и составу. Возвращает <see cref="WorksetRole.Unknown"/>, если ни один признак не сработал.</summary>
        public static WorksetRole Detect(string name, WorksetContentTally tally)
        {
            // Names are lowercased invariantly, so all markers must be written in lowercase. They
            // match as substrings anywhere in the name.
            string lowered = (name ?? string.Empty).ToLowerInvariant();
            // Datum markers are checked before link markers, so a name containing both, like "link
            // levels", is treated as levels and grids.
            if (DatumMarkers.Any(lowered.Contains))
            {
                return WorksetRole.SharedLevelsGrids;
            }

            if (LinkMarkers.Any(lowered.Contains))
            {
                return WorksetRole.Links;
            }

            // The contents are consulted only when the name matched nothing.
            if (tally == null || tally.Total == 0)
            {
                return WorksetRole.Unknown;
            }

            // Only a set made entirely of external elements counts as links.
            if (tally.External == tally.Total)
            {
                return WorksetRole.Links;
            }

            if (tally.Datum == tally.Total)
            {
                return WorksetRole.SharedLevelsGrids;
            }

            // Модельные категории — даже если в наборе есть и другие элементы.
            if (tally.Model > 0)
            {
                return WorksetRole.Model;
            }

            return WorksetRole.Unknown;
        }

        /// <summary>Имя по умолчанию, которое выдала сама программа, а не пользователь.</summary>
        public static bool IsDefaultName(string name)
        {
            // This is an exact match after trimming and lowercasing, so "Workset 1 copy" is not a
            // default name.
            return DefaultNames.Contains((name ?? string.Empty).Trim().ToLowerInvariant());
        }

        /// <summary>Человекочитаемое имя роли.</summary>
        public static string Title(WorksetRole role)
        {
            switch (role)
            {
                case WorksetRole.Links: return "связи";
                case WorksetRole.Model: return "модель";
                case WorksetRole.SharedLevelsGrids: return "уровни и сетки";
                // Unknown and unlisted roles get an empty title.
                default: return string.Empty;
            }
        }
    }
}
