/*
 * Turns a quantity rule and an element snapshot into a number with its unit, or into a failure
 * message. Calculate dispatches on the rule's method. Length, area and volume come from the Base
 * helpers and then pass through Finish for reserve and rounding. A parameter value is multiplied
 * by the rule's factor, and pieces go to PieceLengthPlanner through CalculatePieces. Insulation on
 * fittings gets its own geometry: an exact length along the host axis when one is known, otherwise
 * a diameter-based factor. Duct fitting areas are scaled to the insulation surface.
 */
using System;
using System.Linq;

namespace LorroFen.Core.Specification
{
    /// <summary>
    /// Результат расчёта количества: Ok(value, unit, pieces?) или Fail(problem).
    /// </summary>
    public sealed class QuantityResult
    {
        /// <summary>
        /// Private so that results come only from Ok or Fail. Ok always leaves Problem null, and
        /// Fail always leaves Value and Pieces null; that is how callers tell the two apart.
        /// </summary>
        QuantityResult(double? value, string unit, PiecePlan pieces, string problem)
        {
            Value = value;
            Unit = unit;
            Pieces = pieces;
            Problem = problem;
        }
        public double? Value { get; }
        public string Unit { get; }
        public PiecePlan Pieces { get; }
        public string Problem { get; }

        public static QuantityResult Ok(double value, string unit, PiecePlan pieces = null) =>
            new QuantityResult(value, unit, pieces, null);

        /// <summary>
        /// The unit is kept on failure so the plan can still show which unit the quantity would
        /// have had. It defaults to empty.
        /// </summary>
        public static QuantityResult Fail(string problem, string unit = "") =>
            new QuantityResult(null, unit, null, problem);
    }

    /// <summary>
    /// Расчёт количества по QuantityRule и снимку элемента: длина, площадь, объём,
    /// параметр, штуки и мерные отрезки.
    /// </summary>
    public static class QuantityCalculator
    {
        /// <summary>
        /// These unit strings end up in plan lines and are compared ordinally there, so changing
        /// one makes existing lines look different.
        /// </summary>
        public const string Meters = "м";
        public const string SquareMeters = "м²";
        public const string CubicMeters = "м³";
        public const string Pieces = "шт";

        public static QuantityResult Calculate(QuantityRule rule, ElementSnapshot e, SpecReferences refs)
        {
            switch (rule.Method)
            {
                // Each element counts as one piece, with no reserve or rounding applied.
                case QuantityMethod.Count:
                    return QuantityResult.Ok(1, Pieces);
                case QuantityMethod.Length:
                    var len = BaseLength(e, refs);
                    return len.HasValue
                        ? QuantityResult.Ok(Finish(len.Value, rule), Meters)
                        : QuantityResult.Fail("Не удалось определить длину", Meters);
                case QuantityMethod.Area:
                    var area = BaseArea(e, refs);
                    return area.HasValue
                        ? QuantityResult.Ok(Finish(area.Value, rule), SquareMeters)
                        : QuantityResult.Fail("Не удалось определить площадь", SquareMeters);
                case QuantityMethod.Volume:
                    var volume = BaseVolume(e, refs);
                    return volume.HasValue
                        ? QuantityResult.Ok(Finish(volume.Value, rule), CubicMeters)
                        : QuantityResult.Fail("Не удалось определить объём", CubicMeters);
                case QuantityMethod.Parameter:
                    if (string.IsNullOrWhiteSpace(rule.Parameter))
                    {
                        return QuantityResult.Fail("Не выбран параметр количества");
                    }
                    // A parameter missing from the snapshot's numbers fails. When it is present,
                    // the result keeps the parameter's own unit rather than one of the constants
                    // above.
                    if (!e.Numbers.TryGetValue(rule.Parameter, out var number))
                    {
                        return QuantityResult.Fail($"Нет значения параметра «{rule.Parameter}»");
                    }
                    return QuantityResult.Ok(Finish(number.Value * rule.Factor, rule), number.Unit);
                // Piece quantities skip Finish, so reserve percent and rounding never apply to
                // them.
                case QuantityMethod.Pieces:
                    return CalculatePieces(rule, e, refs);
                default:
                    return QuantityResult.Fail("Неизвестный способ расчёта");
            }
        }

        /// <summary>
        /// Finds the rule's range, then picks a diameter entry from the element's outer diameter,
        /// wall thickness and nominal size. It then asks PieceLengthPlanner to cover the element's
        /// length with that entry's stock lengths.
        /// </summary>
        static QuantityResult CalculatePieces(QuantityRule rule, ElementSnapshot e, SpecReferences refs)
        {
            var sortament = refs.FindSortament(rule.SortamentId);
            if (sortament == null)
            {
                return QuantityResult.Fail("Не выбран сортамент", Pieces);
            }
            // Also catches a missing or NaN length, because the comparison is false for both.
            if (!(e.LengthM > 0))
            {
                return QuantityResult.Fail("Не удалось определить длину", Pieces);
            }
            // This value is half the outer-minus-inner difference, so it is a wall thickness.
            var wallMm = e.OuterDiameterMm.HasValue && e.InnerDiameterMm.HasValue
                ? (double?)((e.OuterDiameterMm.Value - e.InnerDiameterMm.Value) / 2)
                : null;
            var diameter = sortament.Find(e.OuterDiameterMm, wallMm, e.NominalDiameterMm);
            if (diameter == null)
            {
                // The message shows the outer diameter, else the nominal one, else 0.
                return QuantityResult.Fail(
                    $"Диаметра {refs.FormatNumber(e.OuterDiameterMm ?? e.NominalDiameterMm ?? 0, 1)} нет в сортаменте «{sortament.Name}»",
                    Pieces);
            }
            // Length goes from metres to millimetres. Plan returns null for segments over 500000
            // mm, when no length of at least 10 mm is usable, or when no covering sum is
            // reachable; each of these ends in the failure below.
            var plan = PieceLengthPlanner.Plan(
                e.LengthM.Value * 1000,
                diameter.LengthsMm,
                rule.PieceMode,
                refs.JointCostMm);
            // The planned count becomes the quantity. The plan itself travels with the result so
            // that names can be built per stock length.
            return plan != null
                ? QuantityResult.Ok(plan.Count, Pieces, plan)
                : QuantityResult.Fail("Не удалось подобрать мерные длины", Pieces);
        }

        /// <summary>
        /// For insulation on a fitting, prefers the exact axis length. Next it tries the host's
        /// outer diameter (or the element's own) times the fitting kind's pipe factor, converted
        /// from mm to m. If neither works, it uses the element's own length like any other element.
        /// A negative or missing length gives null.
        /// </summary>
        public static double? BaseLength(ElementSnapshot e, SpecReferences refs)
        {
            if (e.Category == SpecCategory.PipeInsulation && e.HostIsFitting)
            {
                var exact = FittingInsulationLength(e);
                if (exact.HasValue)
                {
                    return exact;
                }
                var d = e.HostOuterDiameterMm ?? e.OuterDiameterMm;
                if (d is double value && value > 0)
                {
                    // Диаметр, умноженный на фактор по типу фитинга.
                    return refs.FittingFactor(e.HostFittingKind).PipeFactor * value / 1000;
                }
            }
            return e.LengthM is double length && length >= 0 ? e.LengthM : (double?)null;
        }

        /// <summary>
        /// Длина изоляции фитинга по его оси: для отвода добавляется участок,
        /// закрывающий наружный угол. Нет оси — null, и BaseLength берёт фактор.
        /// </summary>
        public static double? FittingInsulationLength(ElementSnapshot e)
        {
            // A missing or non-positive axis returns null so that BaseLength can fall back to its
            // factor.
            if (!(e.HostAxisLengthM is double axis) || axis <= 0)
            {
                return null;
            }
            // A missing host diameter counts as zero here, which drops the diameter terms below.
            var d = (e.HostOuterDiameterMm ?? 0) / 1000;
            switch (e.HostFittingKind)
            {
                case FittingKind.Elbow:
                    // Angles outside the open range 0–180 become 90. The added part is
                    // s·tan(angle/2), where s is the host diameter plus two insulation
                    // thicknesses. For axis 0.5 m, diameter 110 mm, thickness 20 mm and 90°, this
                    // gives 0.5 + 0.15·tan 45° = 0.65 m.
                    var angle = e.HostAngleDegrees is double a && a > 0 && a < 180 ? a : 90;
                    var s = d + 2 * (e.InsulationThicknessMm ?? 0) / 1000;
                    return axis + s * Math.Tan(angle * Math.PI / 360);
                // Transitions get the fixed allowance, so an axis of 0.4 m becomes 0.46 m.
                case FittingKind.Transition:
                    return axis * TransitionInsulationAllowance;
                // A cap is at least half the host diameter long.
                case FittingKind.Cap:
                    return Math.Max(axis, d / 2);
                default:
                    return axis;
            }
        }

        /// <summary>
        /// Надбавка к осевой длине изоляции перехода.
        /// </summary>
        public const double TransitionInsulationAllowance = 1.15;

        /// <summary>
        /// Ratio of the insulation surface perimeter to the duct's own. Outward insulation of
        /// thickness h adds 8h to a rectangular perimeter and 2πh to a round one, and lining
        /// subtracts it. For perimeter 2000 mm and h = 50 mm on a rectangular duct, the factor is
        /// 1.2 for insulation and 0.8 for lining. Missing or non-positive inputs give 1, and the
        /// result never falls below 0.
        /// </summary>
        public static double DuctFittingSurfaceFactor(ElementSnapshot e)
        {
            if (!(e.HostPerimeterMm is double perimeter) || perimeter <= 0
                || !(e.InsulationThicknessMm is double h) || h <= 0)
            {
                return 1;
            }
            var delta = e.HostShape == DuctShape.Rectangular ? 8 * h : 2 * Math.PI * h;
            if (e.Category == SpecCategory.DuctLining)
            {
                delta = -delta;
            }
            return Math.Max(0, (perimeter + delta) / perimeter);
        }

        public static double? BaseArea(ElementSnapshot e, SpecReferences refs)
        {
            // Pipe insulation on a fitting uses the outer surface of the insulation: π·(D + 2t)
            // times the length from BaseLength. A 110 mm pipe with 20 mm insulation over 0.65 m
            // gives about 0.306 m². Without a diameter or a length, it falls through to the
            // element's own area.
            if (e.Category == SpecCategory.PipeInsulation && e.HostIsFitting)
            {
                var d = e.HostOuterDiameterMm ?? e.OuterDiameterMm;
                var axis = BaseLength(e, refs);
                if (d is double diameter && diameter > 0 && axis != null)
                {
                    return Math.PI * (diameter + 2 * (e.InsulationThicknessMm ?? 0)) / 1000 * axis;
                }
            }
            if (!(e.AreaM2 is double area) || area < 0)
            {
                return null;
            }
            // Duct insulation and lining on fittings scale the area by the surface ratio above and
            // by the fitting kind's duct factor.
            if (e.HostIsFitting && (e.Category == SpecCategory.DuctInsulation || e.Category == SpecCategory.DuctLining))
            {
                return area * DuctFittingSurfaceFactor(e) * refs.FittingFactor(e.HostFittingKind).DuctFactor;
            }
            return area;
        }

        /// <summary>
        /// Only pipe insulation has a volume here. π·(d + h)·h·L is the ring between diameters d
        /// and d + 2h, times the length. With d = 110 mm, h = 20 mm and L = 1 m, that is about
        /// 0.00817 m³.
        /// </summary>
        public static double? BaseVolume(ElementSnapshot e, SpecReferences refs)
        {
            if (e.Category != SpecCategory.PipeInsulation)
            {
                return null;
            }
            var d = e.HostOuterDiameterMm ?? e.OuterDiameterMm;
            if (!(d is double diameter) || diameter <= 0
                || !(e.InsulationThicknessMm is double h) || h <= 0)
            {
                return null;
            }
            // Fittings take their length from BaseLength, so fitting geometry and factors apply to
            // volume too. Other elements use their own length.
            var axis = e.HostIsFitting ? BaseLength(e, refs) : e.LengthM;
            if (!(axis is double length) || length <= 0)
            {
                return null;
            }
            var dm = diameter / 1000;
            var hm = h / 1000;
            return Math.PI * (dm + hm) * hm * length;
        }

        /// <summary>Запас и округление после расчёта.</summary>
        public static double Finish(double value, QuantityRule rule)
        {
            // Reserve is a percentage applied before rounding: 12.34 with a 10 % reserve and a
            // step of 0.1 becomes 13.574, then 13.6.
            return Round(value * (1 + rule.ReservePercent / 100), rule.Rounding);
        }

        /// <summary>Округление до шага.</summary>
        public static double Round(double value, double step)
        {
            // Погрешность double: расчётное 0.15000000000000002 должно округляться до 0.15.
            return step <= 0
                ? value
                : Math.Round(Math.Round(Math.Round(value / step, 9), MidpointRounding.AwayFromZero) * step, 9);
        }
    }
}
