/*
 * Maps each specification category to a display name, a discipline and a profile, and builds the
 * per-profile category lists that settings normalization relies on. The discipline decides the
 * profile: electrical categories form the Electrical profile, and all others fall under Mep.
 * For(profile) filters All by profile and always leaves out PipeFitting, so no profile list
 * contains that category.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Specification
{
    public static class SpecCategories
    {
        /// <summary>
        /// Enum.GetValues returns members in ascending numeric order, so All and every list derived
        /// from it keep enum order.
        /// </summary>
        public static readonly IReadOnlyList<SpecCategory> All = (SpecCategory[])Enum.GetValues(typeof(SpecCategory));

        public static string DisplayName(SpecCategory c)
        {
            switch (c)
            {
                case SpecCategory.Pipe: return "Трубы";
                case SpecCategory.PipeFitting: return "Соединительные детали трубопроводов";
                case SpecCategory.FlexPipe: return "Гибкие трубы";
                case SpecCategory.PipeInsulation: return "Изоляция труб";
                case SpecCategory.Duct: return "Воздуховоды";
                case SpecCategory.DuctFitting: return "Соединительные детали воздуховодов";
                case SpecCategory.FlexDuct: return "Гибкие воздуховоды";
                case SpecCategory.DuctInsulation: return "Изоляция воздуховодов";
                case SpecCategory.DuctLining: return "Внутренняя изоляция воздуховодов";
                case SpecCategory.CableTray: return "Кабельные лотки";
                case SpecCategory.CableTrayFitting: return "Соединительные детали кабельных лотков";
                case SpecCategory.Conduit: return "Короба";
                case SpecCategory.ConduitFitting: return "Соединительные детали коробов";
                // Any category without a case here, including an enum member added later, shows
                // its enum identifier.
                default: return c.ToString();
            }
        }

        public static SpecDiscipline Discipline(SpecCategory c)
        {
            switch (c)
            {
                case SpecCategory.Pipe:
                case SpecCategory.PipeFitting:
                case SpecCategory.FlexPipe:
                case SpecCategory.PipeInsulation:
                    return SpecDiscipline.Plumbing;
                case SpecCategory.CableTray:
                case SpecCategory.CableTrayFitting:
                case SpecCategory.Conduit:
                case SpecCategory.ConduitFitting:
                    return SpecDiscipline.Electrical;
                // Duct categories reach this branch, and so does any category not listed above,
                // which means a new enum member counts as Mechanical by default.
                default:
                    return SpecDiscipline.Mechanical;
            }
        }

        public static SpecProfile Profile(SpecCategory c)
            => Discipline(c) == SpecDiscipline.Electrical ? SpecProfile.Electrical : SpecProfile.Mep;

        /// <summary>
        /// For(Mep) yields the plumbing and mechanical categories except PipeFitting.
        /// For(Electrical) yields the four tray and conduit categories.
        /// </summary>
        public static IReadOnlyList<SpecCategory> For(SpecProfile profile)
            => All.Where(c => Profile(c) == profile && c != SpecCategory.PipeFitting).ToList();

        /// <summary>Категории линейных элементов трассы.</summary>
        public static bool IsCurve(SpecCategory c)
            => c == SpecCategory.Pipe || c == SpecCategory.FlexPipe
               || c == SpecCategory.Duct || c == SpecCategory.FlexDuct
               || c == SpecCategory.CableTray || c == SpecCategory.Conduit;
    }
}
