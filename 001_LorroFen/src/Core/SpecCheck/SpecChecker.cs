/*
 * Finds specification problems in element facts without reading any document. Check groups
 * elements by TypeKey. For each group it runs CheckParameter for every requirement, then
 * CheckQuantity for the first Quantity requirement, and appends SpecIssue objects to one shared
 * list in that order. NewIssue copies each issue's type identity from the group's first element.
 * MeasureOf decides whether a quantity counts pieces, length or area, and Describe turns the
 * group's sums into the detail text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorroFen.Core.SpecCheck
{
    /// <summary>
    /// Checks Revit-free element fact sets against specification requirements,
    /// one type group at a time.
    /// </summary>
    public static class SpecChecker
    {
        /// <summary>
        /// Quantities up to 1% below the measure still pass. For a 10 m pipe, 9.9 passes while 9.89
        /// is under.
        /// </summary>
        public const double UnderTolerance = 0.01;
        /// <summary>
        /// Length and area quantities above 1.5 times the measure are reported as over, while
        /// pieces use a limit of exactly 1.
        /// </summary>
        public const double OverFactor = 1.5;

        public static List<SpecIssue> Check(IEnumerable<ElementFacts> elements,
                                            IReadOnlyList<SpecRequirement> requirements)
        {
            var list = new List<SpecIssue>();
            // GroupBy never yields an empty group, so items[0] in the checks below always exists.
            foreach (var group in elements.GroupBy(e => e.TypeKey))
            {
                var items = group.ToList();
                foreach (var req in requirements)
                    CheckParameter(items, req, list);

                // Only the first Quantity requirement drives the count check, even when several
                // are listed.
                var qty = requirements.FirstOrDefault(r => r.Role == SpecRole.Quantity);
                if (qty != null)
                    CheckQuantity(items, qty, requirements, list);
            }
            return list;
        }

        private static void CheckParameter(List<ElementFacts> items,
                                           SpecRequirement req, List<SpecIssue> issues)
        {
            // The first element decides for the whole group. If it lacks the parameter, a Missing
            // issue lists every element that lacks it (for example 3 of 5) and no empty or locked
            // checks run. If it has the parameter, elements that lack it are left out of the
            // checks below.
            var first = items[0].Param(req.Role);
            if (first.Place == ParamPlace.Missing)
            {
                var issue = NewIssue(IssueKind.Missing, req, items);
                issue.ElementIds.AddRange(items.Where(e => e.Param(req.Role).Place == ParamPlace.Missing)
                                               .Select(e => e.Id));
                issue.Detail = $"нет параметра у {issue.ElementIds.Count} из {items.Count}";
                issues.Add(issue);
                return;
            }
            if (req.Role == SpecRole.Quantity)
                return; // quantity values and locks are judged by the dedicated quantity path.

            // Read-only values are gathered first so that they can be kept apart from the Empty
            // issue.
            var locked = items.Where(e => e.Param(req.Role).ReadOnly).ToList();
            var emptyFreeInstance = items.Where(e =>
                e.Param(req.Role).Place != ParamPlace.Missing &&
                e.Param(req.Role).IsEmpty).ToList();
            // For Grouping every read-only element is reported as Locked, whether filled or not.
            // For other roles only read-only elements with an empty value are reported.
            var emptyUnlocked = req.Role == SpecRole.Grouping
                ? locked
                : locked.Where(e => e.Param(req.Role).IsEmpty).ToList();

            if (emptyUnlocked.Count > 0)
            {
                var issue = NewIssue(IssueKind.Locked, req, items);
                issue.IsLocked = true;
                issue.IsTypeParameter = first.Place == ParamPlace.Type;
                issue.ElementIds.AddRange(emptyUnlocked.Select(e => e.Id));
                // The detail shows the first reported element's value, which can be filled only in
                // the Grouping case.
                var p = emptyUnlocked[0].Param(req.Role);
                issue.Detail = p.IsEmpty ? "заблокирован формулой, значение пустое"
                                         : "заблокирован формулой: «" + Show(p) + "»";
                issues.Add(issue);
            }

            // Only writable elements go into the Empty issue, so no element appears in both the
            // Locked and the Empty issue.
            var empty = emptyFreeInstance.Where(e => !e.Param(req.Role).ReadOnly).ToList();
            if (empty.Count > 0)
            {
                var issue = NewIssue(IssueKind.Empty, req, items);
                issue.IsTypeParameter = first.Place == ParamPlace.Type;
                issue.ElementIds.AddRange(empty.Select(e => e.Id));
                // A type parameter holds one value for the whole group, so the detail gives no
                // per-element count.
                issue.Detail = issue.IsTypeParameter ? "пусто в типе"
                                                     : $"пусто у {empty.Count} из {items.Count}";
                issues.Add(issue);
            }
        }

        private static void CheckQuantity(List<ElementFacts> items, SpecRequirement req,
                                          IReadOnlyList<SpecRequirement> requirements,
                                          List<SpecIssue> issues)
        {
            if (items[0].Param(SpecRole.Quantity).Place == ParamPlace.Missing)
                return; // a missing quantity is reported by CheckParameter, not a count check.

            // Units are read only when a Unit requirement exists; otherwise MeasureOf falls back
            // to the element's geometry.
            var hasUnit = requirements.Any(r => r.Role == SpecRole.Unit);
            var under = NewIssue(IssueKind.QuantityUnder, req, items);
            // The over issue is always at Desired level, while the under issue keeps the
            // requirement's level.
            var over = NewIssue(IssueKind.QuantityOver,
                                new SpecRequirement(req.Role, req.Parameter, CheckLevel.Desired),
                                items);
            double sumQty = 0, sumMeasure = 0;
            QuantityMeasure? kind = null;

            foreach (var it in items)
            {
                var f = it.Param(SpecRole.Quantity);
                string unit = hasUnit ? it.Param(SpecRole.Unit).Text : null;
                // An element counts as area only if it is not curve based, has an area and has no
                // length.
                bool isArea = it.IsCurve ? false
                    : (it.AreaM2 != null && it.LengthM == null);
                var m = MeasureOf(unit, it.IsCurve, isArea);
                // The group's reported measure comes from the first element, although each later
                // element is still judged by its own measure.
                kind = kind ?? m;
                // A stored number wins. Otherwise the text is parsed, with a comma accepted as the
                // decimal separator.
                var qty = f.Number ?? ParseNumber(f.Text);
                double? measure;
                switch (m)
                {
                    case QuantityMeasure.Piece: measure = 1; break;
                    case QuantityMeasure.Length: measure = it.LengthM; break;
                    case QuantityMeasure.Area: measure = it.AreaM2; break;
                    default: measure = null; break;
                }
                sumQty += qty ?? 0;
                sumMeasure += measure ?? 0;

                // A missing, zero or negative quantity is always under. A positive quantity is
                // under when it is more than 1% below a known measure, so a piece with quantity
                // 0.5 is under. With the Other measure only missing or non-positive values fail.
                bool bad = qty == null || qty <= 0
                    || (measure != null && qty < measure * (1 - UnderTolerance) - 1e-6);
                if (bad)
                {
                    under.ElementIds.Add(it.Id);
                    // A fix is suggested only for writable values with a positive measure, rounded
                    // to 3 decimals: length 12.34567 m suggests 12.346. A read-only value marks
                    // the whole issue as locked.
                    if (!f.ReadOnly && measure != null)
                    {
                        double fix = measure.Value;
                        if (fix > 0) under.QuantityFix[it.Id] = Math.Round(fix, 3);
                    }
                    if (f.ReadOnly) under.IsLocked = true;
                }
                else if (measure != null)
                {
                    // A 4 m wall is over at quantity 6.1 but not at 6.0. A piece is over above 1.
                    double limit = measure.Value * (m == QuantityMeasure.Piece ? 1.0 : OverFactor);
                    if (qty > limit + 1e-6) over.ElementIds.Add(it.Id);
                }
            }

            // The first element always sets kind, so the Other fallback applies only to an empty
            // list.
            var kindValue = kind ?? QuantityMeasure.Other;
            under.Measure = over.Measure = kindValue;
            under.IsTypeParameter = over.IsTypeParameter =
                items[0].Param(SpecRole.Quantity).Place == ParamPlace.Type;

            if (under.ElementIds.Count > 0)
            {
                under.Detail = Describe(kindValue, sumQty, sumMeasure, items.Count,
                                        under.ElementIds.Count, true);
                issues.Add(under);
            }
            if (over.ElementIds.Count > 0)
            {
                over.Detail = Describe(kindValue, sumQty, sumMeasure, items.Count,
                                       over.ElementIds.Count, false);
                issues.Add(over);
            }
        }

        /// <summary>
        /// Normalizes the unit by trimming it, lower-casing it and removing spaces, then matches
        /// fixed piece, area and length spellings; any other text gives Other. With no unit, curve
        /// elements count by length, area elements by area and the rest by piece.
        /// </summary>
        public static QuantityMeasure MeasureOf(string unit, bool isCurve, bool isArea)
        {
            string u = (unit ?? "").Trim().ToLowerInvariant().Replace(" ", "");
            if (u.Length == 0)
                return isCurve ? QuantityMeasure.Length
                     : isArea ? QuantityMeasure.Area : QuantityMeasure.Piece;
            if (u.StartsWith("шт") || u == "компл" || u == "компл." || u == "к-т")
                return QuantityMeasure.Piece;
            if (u == "м2" || u == "м²" || u == "кв.м" || u == "кв.м." || u == "m2" || u == "m²")
                return QuantityMeasure.Area;
            if (u == "м" || u == "м." || u == "п.м" || u == "п.м." || u == "м.п" || u == "м.п."
                || u == "пог.м" || u == "пог.м." || u == "m")
                return QuantityMeasure.Length;
            return QuantityMeasure.Other;
        }

        private static string Describe(QuantityMeasure kind, double sumQty, double sumMeasure,
                                       int count, int bad, bool under)
        {
            // Both sums are formatted with up to two decimals in the current culture.
            string q = sumQty.ToString("0.##", CultureInfo.CurrentCulture);
            string mSum = sumMeasure.ToString("0.##", CultureInfo.CurrentCulture);
            switch (kind)
            {
                case QuantityMeasure.Piece:
                    return under ? $"сумма {q} при {count} шт., меньше 1 у {bad}"
                                 : $"больше 1 у {bad} из {count}";
                case QuantityMeasure.Length:
                    return $"количество {q} при длине {mSum} м"
                        + (under ? $", меньше длины у {bad}"
                                 : $", больше длины в {OverFactor:0.#} раза у {bad}");
                case QuantityMeasure.Area:
                    return $"количество {q} при площади {mSum} м²"
                        + (under ? $", меньше площади у {bad}"
                                 : $", больше площади в {OverFactor:0.#} раза у {bad}");
                default:
                    // The Other measure has no over text, and CheckQuantity never builds an over
                    // issue for it because its measure is null.
                    return under ? $"пусто или 0 у {bad} из {count}" : "";
            }
        }

        /// <summary>
        /// The identity fields come from items[0] because every element in the group shares one
        /// TypeKey.
        /// </summary>
        private static SpecIssue NewIssue(IssueKind kind, SpecRequirement req, List<ElementFacts> items)
        {
            return new SpecIssue
            {
                Kind = kind,
                Role = req.Role,
                Parameter = req.Parameter,
                Level = req.Level,
                TypeKey = items[0].TypeKey,
                TypeId = items[0].TypeId,
                Category = items[0].Category,
                Family = items[0].Family,
                Type = items[0].Type,
                FamilyId = items[0].FamilyId,
                TypeElementCount = items.Count
            };
        }

        /// <summary>
        /// A number wins over text and is formatted to at most three decimals; a fact with neither
        /// shows as empty.
        /// </summary>
        private static string Show(ParamFact p)
            => p.Number?.ToString("0.###", CultureInfo.CurrentCulture) ?? p.Text ?? "";

        /// <summary>
        /// Commas become dots and parsing uses the invariant culture, so "2,5" and "2.5" both give
        /// 2.5. Text that is null, unparsable or holds both separators, such as "1,234.5", gives
        /// null.
        /// </summary>
        private static double? ParseNumber(string text)
        {
            if (double.TryParse((text ?? "").Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return d;
            return null;
        }
    }
}
