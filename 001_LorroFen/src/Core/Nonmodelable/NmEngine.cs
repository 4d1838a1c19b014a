using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorroFen.Core.Nonmodelable
{
    /// <summary>Что правило находит в модели: тип изоляции, её объём и чей он, если его раньше забрал другой комплекс.</summary>
    public sealed class NmCatch
    {
        public string TypeName { get; set; } = string.Empty;
        public bool OnDuct { get; set; }
        public double LengthM { get; set; }
        public double AreaM2 { get; set; }
        public int Count { get; set; }
        /// <summary>Имя комплекса выше по списку, который забирает эту изоляцию; пусто — забирает это правило.</summary>
        public string TakenBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// Ядро «Расчёта немоделируемых»: каталог × факты модели × выбранные системы → количества по
    /// позициям и системам. Крепления — по длине труб и воздуховодов, окраска — по площади труб,
    /// материалы изоляции — по нормам позиции на изоляцию, которую забирает правило.
    /// </summary>
    public static class NmEngine
    {
        /// <summary>
        /// Tolerance used for thickness bounds and step bounds, so a value that equals a bound
        /// apart from floating-point noise still counts as within it.
        /// </summary>
        private const double Eps = 1e-9;

        /// <param name="systems">Системы, вошедшие в расчёт; null — все.</param>
        public static NmCalculation Calculate(NmCatalog catalog, NmModel model, ICollection<string>? systems = null)
        {
            var calc = new NmCalculation();
            // Each enabled type gets its own sums and problem set. Problems are deduplicated per
            // type by (system, text), so a table that is empty for many elements is reported once
            // per system.
            foreach (var type in catalog.Types.Where(t => t.Enabled))
            {
                var sums = new Dictionary<string, double>(StringComparer.Ordinal);
                var problems = new HashSet<(string, string)>();
                void Add(string system, double amount)
                {
                    // Zero and negative amounts are dropped, so a system gets a result row only if
                    // it received a positive amount.
                    if (amount <= 0) return;
                    sums.TryGetValue(system, out double s);
                    sums[system] = s + amount;
                }
                void Problem(string system, string text)
                {
                    if (problems.Add((system, text)))
                        calc.Problems.Add(new NmProblem { TypeId = type.Id, System = system, Text = text });
                }

                switch (type.Method)
                {
                    case NmMethod.PipeFixtures:
                        foreach (var pipe in model.Pipes.Where(p => In(systems, p.System) && !Excluded(type, p.Values)))
                        {
                            var step = Step(type.PipeFixtures, s => s.DiameterUpToMm, pipe.NominalDiameterMm);
                            if (step == null) { Problem(pipe.System, "Таблица креплений труб пуста."); continue; }
                            // The same diameter step supplies both columns; the insulated flag
                            // chooses between mass per metre with and without insulation.
                            Add(pipe.System, pipe.LengthM * (pipe.Insulated ? step.MassInsulated : step.MassBare));
                        }
                        break;
                    case NmMethod.DuctFixtures:
                        foreach (var duct in model.Ducts.Where(d => In(systems, d.System) && !Excluded(type, d.Values)))
                        {
                            var table = duct.Round ? type.RoundDuctFixtures : type.RectDuctFixtures;
                            // Rectangular ducts are stepped by perimeter: 500 × 300 mm gives
                            // 2·(500 + 300) = 1600.
                            double size = duct.Round ? duct.DiameterMm : 2 * (duct.WidthMm + duct.HeightMm);
                            var step = Step(table, s => s.UpTo, size);
                            if (step == null)
                            {
                                Problem(duct.System, duct.Round ? "Таблица креплений круглых воздуховодов пуста." : "Таблица креплений прямоугольных воздуховодов пуста.");
                                continue;
                            }
                            Add(duct.System, duct.LengthM * step.Value);
                        }
                        break;
                    case NmMethod.Paint:
                        foreach (var pipe in model.Pipes.Where(p => In(systems, p.System) && !Excluded(type, p.Values)))
                            Add(pipe.System, Math.PI * pipe.OuterDiameterMm / 1000 * pipe.LengthM * type.PaintRate);
                        break;
                    case NmMethod.ByInsulation:
                        var rule = catalog.RuleOf(type);
                        // A type with no rule yields no results and no problem.
                        if (rule == null) break;
                        foreach (var ins in model.Insulations.Where(i => In(systems, i.System)))
                        {
                            // Takes, not Matches: insulation already taken by an earlier complex
                            // of the same kind is not counted again here.
                            if (!Takes(catalog, rule, ins)) continue;
                            foreach (var norm in type.Norms)
                                Add(ins.System, NormAmount(type, norm, rule, ins, text => Problem(ins.System, text)));
                        }
                        break;
                }

                // Ordinal order of system names keeps the order of Results stable between runs.
                foreach (var pair in sums.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    double quantity = Finish(type, pair.Value);
                    calc.Results.Add(new NmResult
                    {
                        TypeId = type.Id, System = pair.Key, Raw = pair.Value,
                        Quantity = quantity, PackNote = PackNote(type, quantity)
                    });
                }
            }
            return calc;
        }

        /// <summary>Изоляция выбранных систем, которую не забирает ни одно действующее правило.</summary>
        public static List<NmUncovered> Uncovered(NmCatalog catalog, NmModel model, ICollection<string>? systems = null)
        {
            // Distinct keeps a rule shared by several types from being tested more than once.
            var rules = catalog.Types.Where(t => t.Enabled).Select(catalog.RuleOf).Where(r => r != null).Distinct().ToList();
            return model.Insulations
                .Where(i => In(systems, i.System) && !rules.Any(r => Takes(catalog, r, i)))
                .GroupBy(i => (i.TypeName, i.OnDuct))
                .Select(g => new NmUncovered { TypeName = g.Key.TypeName, OnDuct = g.Key.OnDuct, LengthM = g.Sum(i => i.LengthM), AreaM2 = g.Sum(i => i.AreaM2) })
                .OrderBy(u => u.TypeName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Что правило ловит в модели (для окна правила), по типам изоляции.</summary>
        public static List<NmCatch> Catch(NmCatalog catalog, NmModel model, NmRule rule)
        {
            // Uses Matches rather than Takes, so insulation taken by an earlier complex is still
            // listed, with that complex's name in TakenBy.
            return model.Insulations
                .Where(i => Matches(catalog, rule, i))
                .GroupBy(i => (i.TypeName, i.OnDuct, TakenBy: EarlierComplex(catalog, rule, i)?.Name ?? string.Empty))
                .Select(g => new NmCatch
                {
                    TypeName = g.Key.TypeName, OnDuct = g.Key.OnDuct, TakenBy = g.Key.TakenBy,
                    LengthM = g.Sum(i => i.LengthM), AreaM2 = g.Sum(i => i.AreaM2), Count = g.Count()
                })
                .OrderBy(c => c.TypeName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Правило забирает изоляцию, если совпадает с ней и ни один включённый комплекс того же вида
        /// выше по списку её не забрал: первый подходящий комплекс — единственный.
        /// </summary>
        public static bool Takes(NmCatalog catalog, NmRule rule, NmInsulation ins) =>
            Matches(catalog, rule, ins) && EarlierComplex(catalog, rule, ins) == null;

        private static NmComplex? EarlierComplex(NmCatalog catalog, NmRule rule, NmInsulation ins)
        {
            // Only the first complex referring to the rule sets its position. A rule with no
            // complex has no precedence, and nothing can take its insulation first.
            var own = catalog.Complexes.FirstOrDefault(c => ReferenceEquals(c.Rule, rule));
            if (own == null) return null;
            foreach (var c in catalog.Complexes)
            {
                // The scan stops at the rule's own complex, so only complexes listed before it
                // compete. Disabled complexes and complexes of another kind never take insulation.
                if (ReferenceEquals(c, own)) return null;
                if (c.Enabled && c.Kind == own.Kind && Matches(catalog, c.Rule, ins)) return c;
            }
            return null;
        }

        public static bool Matches(NmCatalog catalog, NmRule rule, NmInsulation ins)
        {
            if (rule.Where == NmWhere.Pipes && ins.OnDuct) return false;
            if (rule.Where == NmWhere.Ducts && !ins.OnDuct) return false;
            // Bounds are inclusive within Eps. A null or non-positive bound means no limit on that
            // side.
            if (rule.MinThicknessMm is > 0 && ins.ThicknessMm < rule.MinThicknessMm.Value - Eps) return false;
            if (rule.MaxThicknessMm is > 0 && ins.ThicknessMm > rule.MaxThicknessMm.Value + Eps) return false;
            if (rule.SmokeOnly && !catalog.SmokeSystemPrefixes.Any(p => ins.System.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return false;
            // A rule without conditions matches nothing, even with Match All, where All over an
            // empty list would be true.
            if (rule.Conditions.Count == 0) return false;

            bool Test(NmCondition c)
            {
                // TypeName is read from the insulation itself, and other parameters from
                // TypeValues. A missing parameter gives null, which Holds treats as not met.
                string? value = c.Parameter == NmParameters.TypeName ? ins.TypeName
                    : ins.TypeValues != null && ins.TypeValues.TryGetValue(c.Parameter ?? string.Empty, out var v) ? v : null;
                return Holds(c, value);
            }
            return rule.Match == NmMatch.All ? rule.Conditions.All(Test) : rule.Conditions.Any(Test);
        }

        /// <summary>Элемент исключён, если его параметр удовлетворяет хотя бы одному условию исключения.</summary>
        public static bool Excluded(NmType type, IReadOnlyDictionary<string, string>? values) =>
            type.Exclusions.Any(c => Holds(c, values != null && values.TryGetValue(c.Parameter ?? string.Empty, out var v) ? v : null));

        /// <summary>
        /// Условие: значение через «;» — варианты. Нет параметра — условие не выполнено.
        /// </summary>
        public static bool Holds(NmCondition condition, string? value)
        {
            // A missing parameter fails every operator, including NotContains.
            if (value == null) return false;
            // "A; B ;" yields the words A and B. Blank pieces are dropped, and comparisons ignore
            // case.
            var words = (condition.Value ?? string.Empty).Split(';').Select(w => w.Trim()).Where(w => w.Length > 0).ToList();
            switch (condition.Op)
            {
                case NmOp.Equals:
                    // An empty condition value under Equals matches only a blank parameter. Under
                    // StartsWith and Contains it matches nothing, and under NotContains it matches
                    // everything.
                    return words.Count == 0 ? value.Trim().Length == 0 : words.Any(w => string.Equals(value.Trim(), w, StringComparison.OrdinalIgnoreCase));
                case NmOp.StartsWith:
                    return words.Any(w => value.TrimStart().StartsWith(w, StringComparison.OrdinalIgnoreCase));
                case NmOp.NotContains:
                    return !words.Any(w => value.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                default:
                    return words.Any(w => value.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>Количество позиции по одной норме на одну изоляцию.</summary>
        private static double NormAmount(NmType type, NmNorm norm, NmRule rule, NmInsulation ins, Action<string> problem)
        {
            // A norm aimed at the other host kind (pipes versus ducts) contributes nothing.
            if (norm.Target == NmWhere.Pipes && ins.OnDuct) return 0;
            if (norm.Target == NmWhere.Ducts && !ins.OnDuct) return 0;

            // A non-positive tube length is treated as 1 m, keeping the Joints basis and both
            // formulas finite.
            double tube = rule.TubeLengthM > 0 ? rule.TubeLengthM : 1;
            // Millimetres are converted to metres: d = 57 and t = 13 give d 0.057, t 0.013 and
            // outer 0.083.
            double d = ins.HostOuterDiameterMm / 1000, t = ins.ThicknessMm / 1000, outer = d + 2 * t;
            switch (norm.Base)
            {
                // Клей на 1 м: продольный шов δ·1 м и торцы трубки π/4·(Dиз² − d²) на каждые ℓ м.
                case NmBase.GlueFormula:
                    // With the numbers above and a tube length of 2 m: 0.013 + 0.7854·(0.006889 −
                    // 0.003249)/2 ≈ 0.01443 per metre, times norm.Value and length. Ducts give 0.
                    return ins.OnDuct ? 0 : norm.Value * ins.LengthM * (t + Math.PI / 4 * (outer * outer - d * d) / tube);
                // Лента на 1 м: k·[1 + π·Dиз/ℓ] — продольный шов и кольцевые стыки.
                case NmBase.TapeFormula:
                    // With outer 0.083 and a tube length of 2 m: 1 + π·0.083/2 ≈ 1.130 per metre.
                    // Ducts give 0.
                    return ins.OnDuct ? 0 : norm.Value * ins.LengthM * (1 + Math.PI * outer / tube);
            }

            // Both formulas have already returned, so norm.Kind and the thickness or fire tables
            // never apply to them. Fittings count 1 per fitting insulation, whatever its length.
            double basis = norm.Base switch
            {
                NmBase.Length => ins.LengthM,
                NmBase.Area => ins.AreaM2,
                NmBase.Joints => ins.LengthM / tube,
                NmBase.Fittings => ins.OnFitting ? 1 : 0,
                NmBase.InsulationQuantity => ins.Quantity ?? 0,
                _ => 0
            };
            // Returning before the table lookup means an empty table is reported only when it
            // would have been used.
            if (basis <= 0) return 0;

            switch (norm.Kind)
            {
                case NmNormKind.ByThickness:
                {
                    var step = Step(type.ThicknessTable, s => s.UpTo, ins.ThicknessMm);
                    if (step == null) { problem("Таблица норм по толщине пуста."); return 0; }
                    // An inverse table stores the divisor: a step value of 4 gives a rate of 0.25,
                    // and a non-positive step gives 0.
                    double rate = type.ThicknessTableInverse ? (step.Value > 0 ? 1 / step.Value : 0) : step.Value;
                    return basis * rate;
                }
                case NmNormKind.ByFireRating:
                {
                    double? rating = FireRating(ins);
                    if (rating == null) { problem($"У изоляции «{ins.TypeName}» не найден предел огнестойкости (EI)."); return 0; }
                    var step = Step(type.FireRatingTable, s => s.UpTo, rating.Value);
                    if (step == null) { problem("Таблица норм по огнестойкости пуста."); return 0; }
                    return basis * step.Value;
                }
                default:
                    return basis * norm.Value;
            }
        }

        /// <summary>
        /// The lookbehind stops a match after a letter. The classes accept Cyrillic Е and І as well
        /// as Latin E and I, ignoring case, and allow spaces or a hyphen: "EI 60", "EI-60" and
        /// "ei60" all give 60.
        /// </summary>
        private static readonly Regex FireRatingPattern = new(@"(?<![\p{L}])[EЕ][IІ]\s*-?\s*(\d+)", RegexOptions.IgnoreCase);

        /// <summary>Предел огнестойкости «EI 60» — из имени типа, иначе из значений параметров типа.</summary>
        public static double? FireRating(NmInsulation ins)
        {
            // The type name is searched first, then TypeValues in dictionary order. The first
            // match wins.
            foreach (string text in new[] { ins.TypeName }.Concat(ins.TypeValues?.Values ?? Enumerable.Empty<string>()))
            {
                var m = FireRatingPattern.Match(text ?? string.Empty);
                if (m.Success) return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>Первая ступень, чья граница не ниже значения; выше последней — последняя.</summary>
        private static T? Step<T>(List<T> steps, Func<T, double> upTo, double value) where T : class
        {
            if (steps == null || steps.Count == 0) return null;
            // Steps are taken in list order, so their bounds must ascend. A value above the last
            // bound takes the last step. With bounds 25, 50 and 100, a value of 32 gives 50 and
            // 150 gives 100.
            return steps.FirstOrDefault(s => value <= upTo(s) + Eps) ?? steps[steps.Count - 1];
        }

        /// <summary>Резерв, затем округление вверх до шага.</summary>
        public static double Finish(NmType type, double raw)
        {
            // A raw value of 10 with 15 % reserve gives 11.5, and Rounding 5 lifts it to 15. The
            // 1e-6 keeps a near-exact multiple such as 10.000000001 from rising to the next step,
            // and the final Round removes floating-point noise.
            double q = raw * (1 + type.ReservePercent / 100);
            if (type.Rounding > 0)
                q = Math.Ceiling(q / type.Rounding - 1e-6) * type.Rounding;
            return Math.Round(q, 6);
        }

        /// <summary>Раскладка по упаковкам: крупные целиком, остаток — наименьшей подходящей.</summary>
        public static string PackNote(NmType type, double quantity)
        {
            // Non-positive and duplicate pack sizes are dropped, and the largest size comes first.
            var packs = type.Packs.Where(p => p > 0).Distinct().OrderByDescending(p => p).ToList();
            if (packs.Count == 0 || quantity <= 0) return string.Empty;

            double largest = packs[0];
            // With packs 10 and 5, a quantity of 23 gives 2 × 10 with a rest of 3, topped up by
            // the smallest pack ≥ 3, giving "2 × 10 + 1 × 5". With packs 10 and 2, 25 leaves a
            // rest of 5 that only 10 covers, so it becomes "3 × 10".
            int whole = (int)Math.Floor(quantity / largest + 1e-9);
            double rest = quantity - whole * largest;
            var parts = new List<(double Size, int Count)>();
            double? extra = null;
            if (rest > 1e-6)
            {
                extra = packs.Where(p => p >= rest - 1e-9).DefaultIfEmpty(largest).Min();
                if (extra == largest) { whole++; extra = null; }
            }
            if (whole > 0) parts.Add((largest, whole));
            if (extra != null) parts.Add((extra.Value, 1));
            string unit = string.IsNullOrEmpty(type.Unit) ? string.Empty : " " + type.Unit;
            return "Упаковки: " + string.Join(" + ", parts.Select(p => $"{p.Count} × {Format(p.Size)}{unit}"));
        }

        /// <summary>
        /// At most three decimals in the current culture, so the note text depends on locale, and
        /// NmPlanner compares notes as plain text.
        /// </summary>
        private static string Format(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);

        /// <summary>
        /// A null system is treated as an empty string. A null selection includes every system.
        /// </summary>
        private static bool In(ICollection<string>? systems, string system) => systems == null || systems.Contains(system ?? string.Empty);
    }
}
