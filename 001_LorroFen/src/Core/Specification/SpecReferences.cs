/*
 * Holds project-wide reference data shared by all categories. This covers metal thickness tables
 * by duct size, keywords that mark smoke-exhaust systems and fire insulation, standard fitting
 * angles, insulation factors per fitting kind, pipe sortaments and number formatting. The helper
 * methods turn raw model values into what the rules need: a thickness for a size, a snapped angle,
 * a fitting factor or sortament lookup, and a formatted number using the configured separator. The
 * two migration methods upgrade saved data in place, and SpecSettings.Normalize calls them
 * according to the stored version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace LorroFen.Core.Specification
{
    /// <summary>Шаг таблицы толщин металла: до MaxSizeMm (вкл.) действует ThicknessMm.</summary>
    public sealed class ThicknessStep
    {
        /// <summary>
        /// Upper bound of the step in millimetres. DuctThickness matches a size against it with 0.1
        /// mm of tolerance.
        /// </summary>
        public double MaxSizeMm { get; set; }
        public double ThicknessMm { get; set; }

        public ThicknessStep() { }

        public ThicknessStep(double maxSizeMm, double thicknessMm)
        {
            MaxSizeMm = maxSizeMm;
            ThicknessMm = thicknessMm;
        }
    }

    /// <summary>Коэффициент развёртки изоляции на фитинг — отдельно для труб и воздуховодов.</summary>
    public sealed class InsulationFittingFactor
    {
        public FittingKind Kind { get; set; }
        public double PipeFactor { get; set; } = 1d;
        public double DuctFactor { get; set; } = 1d;

        public InsulationFittingFactor() { }

        public InsulationFittingFactor(FittingKind kind, double pipeFactor, double ductFactor)
        {
            Kind = kind;
            PipeFactor = pipeFactor;
            DuctFactor = ductFactor;
        }
    }

    /// <summary>Справочники проекта — общие для всех категорий.</summary>
    public sealed class SpecReferences
    {
        /// <summary>
        /// Steps keyed by the largest dimension of a round duct. Sizes above 2000 fall back to the
        /// last step's thickness.
        /// </summary>
        public List<ThicknessStep> RoundThickness { get; set; } = new List<ThicknessStep>
        {
            new ThicknessStep(200, 0.5), new ThicknessStep(450, 0.6), new ThicknessStep(800, 0.7),
            new ThicknessStep(1250, 1.0), new ThicknessStep(1600, 1.2), new ThicknessStep(2000, 1.4)
        };

        public List<ThicknessStep> RectangularThickness { get; set; } = new List<ThicknessStep>
        {
            new ThicknessStep(250, 0.5), new ThicknessStep(1000, 0.7), new ThicknessStep(2000, 0.9)
        };

        /// <summary>
        /// Lower bound DuctThickness applies to special ducts; for example, a table value of 0.5
        /// becomes 0.8.
        /// </summary>
        public double SpecialMinThicknessMm { get; set; } = 0.8;

        /// <summary>Подстроки в имени системы — признак системы дымоудаления.</summary>
        public List<string> SmokeSystemKeywords { get; set; } = new List<string>
        {
            "ДУ", "ПД", "ВД", "Дымоудаление"
        };

        public List<string> FireInsulationKeywords { get; set; } = new List<string> { "Огнезащита", "EI" };

        /// <summary>Текст класса герметичности.</summary>
        public string AirtightnessText { get; set; } = "класс герметичности В";

        public List<double> StandardAngles { get; set; } = new List<double> { 15d, 30d, 45d, 60d, 90d };

        /// <summary>
        /// Separate pipe and duct factors for each fitting kind. The Other entry also serves as the
        /// fallback in FittingFactor.
        /// </summary>
        public List<InsulationFittingFactor> InsulationFactors { get; set; } = new List<InsulationFittingFactor>
        {
            new InsulationFittingFactor(FittingKind.Elbow,     4d,   1.15),
            new InsulationFittingFactor(FittingKind.Tee,       3d,   1.25),
            new InsulationFittingFactor(FittingKind.Cross,     4d,   1.30),
            new InsulationFittingFactor(FittingKind.Transition,1.2,  1.10),
            new InsulationFittingFactor(FittingKind.Cap,       1d,   1.05),
            new InsulationFittingFactor(FittingKind.Other,     1d,   1.05)
        };

        public List<PipeSortament> Sortaments { get; set; } = PipeSortamentDefaults.Create();

        public double JointCostMm { get; set; } = 300d;

        /// <summary>
        /// FormatNumber puts this string in place of the invariant-culture point whenever it is
        /// anything other than ".".
        /// </summary>
        public string DecimalSeparator { get; set; } = ",";

        /// <summary>Миграция v3→v4: коэффициенты фитингов труб отвод 1.5→4, тройник 2→3, крестовина 3→4.</summary>
        public void MigrateFittingFactorsV4()
        {
            if (InsulationFactors == null) return;
            var map = new[]
            {
                (Kind: FittingKind.Elbow,     OldPipe: 1.5d, NewPipe: 4.0d),
                (Kind: FittingKind.Tee,       OldPipe: 2.0d, NewPipe: 3.0d),
                (Kind: FittingKind.Cross,     OldPipe: 3.0d, NewPipe: 4.0d)
            };
            foreach (var item in map)
            {
                var f = InsulationFactors.FirstOrDefault(x => x.Kind == item.Kind);
                // A factor is replaced only while it still equals the old default within 1e-9, so
                // user-edited values survive. A kind missing from the list is skipped.
                if (f != null && Math.Abs(f.PipeFactor - item.OldPipe) < 1e-9)
                    f.PipeFactor = item.NewPipe;
            }
        }

        /// <summary>Миграция v4→v5: добавляет ключ «ВД» после «ПД», если его нет.</summary>
        public void MigrateSmokeKeywordsV5()
        {
            if (SmokeSystemKeywords == null) SmokeSystemKeywords = new List<string>();
            // The match is trimmed and case-insensitive, so an existing " вд " entry also prevents
            // the insert.
            if (SmokeSystemKeywords.Any(k => string.Equals(k?.Trim(), "ВД", StringComparison.OrdinalIgnoreCase))) return;
            var pd = SmokeSystemKeywords.FindIndex(k => string.Equals(k?.Trim(), "ПД", StringComparison.OrdinalIgnoreCase));
            // The new key goes right after ПД, or is appended at the end when ПД is absent.
            SmokeSystemKeywords.Insert(pd >= 0 ? pd + 1 : SmokeSystemKeywords.Count, "ВД");
        }

        /// <summary>Особый воздуховод: имя системы содержит ключ дымоудаления ИЛИ тип изоляции содержит ключ огнезащиты (перед ключом — не буква).</summary>
        public bool IsSpecialDuct(string systemName, string insulationType)
            => ContainsAny(systemName, SmokeSystemKeywords) || ContainsAny(insulationType, FireInsulationKeywords);

        /// <summary>Подбор толщины по габариту: первый шаг MaxSizeMm ≥ габарита; особый — не тоньше SpecialMinThicknessMm.</summary>
        public double DuctThickness(DuctShape shape, double maxSizeMm, bool special)
        {
            // A non-positive size yields 0. So does a table with no step of positive thickness,
            // handled below.
            if (maxSizeMm <= 0d) return 0d;
            // Sorting by MaxSizeMm makes the first-match search independent of the order in which
            // the user entered the steps.
            var steps = (shape == DuctShape.Round ? RoundThickness : RectangularThickness)
                .Where(s => s.ThicknessMm > 0).OrderBy(s => s.MaxSizeMm).ToList();
            if (steps.Count == 0) return 0d;
            // For round ducts, a size of 450.05 still matches the 450 step and gives 0.6, while
            // 2500 matches no step and takes the last one, 1.4. A rectangular 300 gives 0.7, which
            // becomes 0.8 if the duct is special.
            double t = (steps.FirstOrDefault(s => maxSizeMm <= s.MaxSizeMm + 0.1) ?? steps[steps.Count - 1]).ThicknessMm;
            return special ? Math.Max(t, SpecialMinThicknessMm) : t;
        }

        /// <summary>Нормализация угла к стандартному: ближайший из StandardAngles в пределах 3°; иначе округление. NaN/&lt;5° — null.</summary>
        public double? StandardAngle(double degrees)
        {
            // NaN and angles under 5° are treated as no bend angle.
            if (double.IsNaN(degrees) || degrees < 5d) return null;
            // When two standard angles are equally near, the one listed first wins because OrderBy
            // is stable. An empty list makes nearest null, so the angle is simply rounded.
            var nearest = StandardAngles.Where(a => a > 0).OrderBy(a => Math.Abs(a - degrees))
                .Cast<double?>().FirstOrDefault();
            if (nearest.HasValue && Math.Abs(nearest.Value - degrees) <= 3d) return nearest;
            // For example, 47 snaps to 45, but 52 is 7° from 45, so it is rounded instead.
            // Math.Round defaults to rounding halves to even, so 52.5 gives 52.
            return Math.Round(degrees);
        }

        public InsulationFittingFactor FittingFactor(FittingKind kind)
        {
            // Lookup falls back from the exact kind to the Other entry, whose Kind is Other. If
            // that is also missing, it returns neutral factors of 1 for the requested kind.
            var f = InsulationFactors.FirstOrDefault(x => x.Kind == kind);
            return f ?? (InsulationFactors.FirstOrDefault(x => x.Kind == FittingKind.Other)
                        ?? new InsulationFittingFactor(kind, 1d, 1d));
        }

        public PipeSortament FindSortament(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The Id match ignores case. A null or empty id, or no match, returns null.
            return Sortaments.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Число до maxDecimals знаков без лишних нулей; разделитель — из настройки.</summary>
        public string FormatNumber(double value, int maxDecimals = 2)
        {
            // With 2 decimals, 3.14159 becomes "3,14", 2.5 becomes "2,5" and 4.0 becomes "4",
            // because "#" drops trailing zeros.
            var rounded = Math.Round(value, maxDecimals, MidpointRounding.AwayFromZero);
            var s = rounded.ToString("0." + new string('#', Math.Max(0, maxDecimals)), CultureInfo.InvariantCulture);
            return DecimalSeparator == "." ? s : s.Replace(".", DecimalSeparator);
        }

        /// <summary>
        /// A keyword counts only at the start of the text or after a non-letter. The character
        /// after it is not checked, so "В1 ДУ" and "ДУ2" match but "ОДУ" does not.
        /// </summary>
        private static bool ContainsAny(string text, IEnumerable<string> keywords)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var k in keywords)
            {
                var key = k?.Trim();
                if (string.IsNullOrEmpty(key)) continue;
                int from = 0;
                while (from < text.Length)
                {
                    int idx = text.IndexOf(key, from, StringComparison.OrdinalIgnoreCase);
                    if (idx < 0) break;
                    if (idx == 0 || !char.IsLetter(text[idx - 1])) return true;
                    // The search moves one character past a hit that was rejected, so a later
                    // occurrence in the same text is still found.
                    from = idx + 1;
                }
            }
            return false;
        }
    }
}
