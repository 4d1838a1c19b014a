/*
 * Computes per-system quantities of paint, fixtures and insulation from a Revit document.
 * Calculate reads the distinct values of the configured system parameter and collects pipes and
 * ducts once, leaving out elements that match any exception rule. Each enabled type that has a
 * method is then paired with each system name and sent through ComputeQuantity to one of five
 * calculation routines. The two insulation routines query the document themselves and apply the
 * exception rules per element. System matching compares parameter text case-insensitively, and
 * only positive totals become results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using LorroFen.Models.GALVODOR.Nonmodelable;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// One output row: a configured type, the system group it was summed for, and the total.
    /// </summary>
    public class NonmodelableCalculationResult
    {
        public NonmodelableType Type { get; set; }
        /// <summary>Value of the configured system name parameter for this system group, or empty if not set.</summary>
        public string SystemName { get; set; } = string.Empty;
        /// <summary>
        /// Set by Calculate rounded to three decimals and always positive, because zero or negative
        /// totals are dropped.
        /// </summary>
        public double Quantity { get; set; }
        /// <summary>
        /// Every result built by Calculate sets this to true.
        /// </summary>
        public bool IsCalculated { get; set; }
    }

    public class NonmodelableCalculationService : INonmodelableCalculationService
    {
        /// <summary>
        /// Revit returns lengths in internal feet, so 10 ft times 0.3048 gives 3.048 m.
        /// </summary>
        private const double FeetToMeters = 0.3048;
        /// <summary>
        /// Millimetres per foot, so a 0.5 ft diameter becomes 152.4 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        private const string AutoCalcCategoryId = "Авторасчёт";

        /// <summary>
        /// Results come out grouped by type in config order, then by system name in sorted order. A
        /// blank system parameter yields no system names and therefore an empty list.
        /// </summary>
        public IReadOnlyList<NonmodelableCalculationResult> Calculate(
            Document doc,
            NonmodelableConfig config,
            IEnumerable<string>? systemNameFilter = null)
        {
            var sysParam = config.SystemNameParameter;
            var exceptions = config.Exceptions;

            // Names are resolved once, before the loops, and reused for every type.
            var systemNames = GetDistinctSystemNames(doc, sysParam, systemNameFilter);

            // Both lists are built once and shared by every type and system pair, so exception
            // rules run once per pipe or duct rather than once per pair.
            var pipes = CollectPipes(doc, exceptions);
            var ducts = CollectDucts(doc, exceptions);

            var results = new List<NonmodelableCalculationResult>();

            foreach (var type in config.Types)
            {
                if (type.Method == CalculationMethodKind.None || !type.IsEnabled)
                    continue;

                foreach (var sysName in systemNames)
                {
                    var qty = ComputeQuantity(doc, type, sysName, sysParam, pipes, ducts, exceptions);
                    // A type that finds nothing for a system produces no row at all rather than a
                    // zero row.
                    if (qty <= 0)
                        continue;
                    results.Add(new NonmodelableCalculationResult
                    {
                        Type = type,
                        SystemName = sysName,
                        Quantity = Math.Round(qty, 3),
                        IsCalculated = true,
                    });
                }
            }

            return results;
        }

        private double ComputeQuantity(
            Document doc,
            NonmodelableType type,
            string sysName,
            string sysParam,
            List<Autodesk.Revit.DB.Plumbing.Pipe> pipes,
            List<Duct> ducts,
            List<NonmodelableExceptionRule> exceptions)
        {
            switch (type.Method)
            {
                case CalculationMethodKind.PaintForPipes:
                    // A type without its own coefficient uses 0.1.
                    return CalcPaintForPipes(pipes, sysName, sysParam, type.PaintCoefficient ?? 0.1);

                case CalculationMethodKind.FixturesForPipes:
                    return CalcFixturesForPipes(doc, pipes, sysName, sysParam, type.PipeFixtures);

                case CalculationMethodKind.FixturesForDucts:
                    return CalcFixturesForDucts(ducts, sysName, sysParam, type.CircularDuctFixtures, type.RectangularDuctFixtures);

                case CalculationMethodKind.EqualInsulation:
                    return CalcEqualInsulation(doc, sysName, sysParam, type.EqualInsulationFamily, type.EqualInsulationType, exceptions);

                case CalculationMethodKind.DuctInsulationByDescription:
                    return CalcDuctInsulationByDescription(doc, sysName, sysParam, type.DuctInsulationDescription, exceptions);

                default:
                    return 0;
            }
        }

        // ── Element collection ────────────────────────────────────────────────

        private static List<Autodesk.Revit.DB.Plumbing.Pipe> CollectPipes(Document doc, List<NonmodelableExceptionRule> exceptions)
        {
            // Only placed pipe instances are kept, never pipe types, and any pipe matched by an
            // exception rule is removed.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe))
                .WhereElementIsNotElementType()
                .Cast<Autodesk.Revit.DB.Plumbing.Pipe>()
                .Where(p => !MatchesAnyException(p, exceptions))
                .ToList();
        }

        private static List<Duct> CollectDucts(Document doc, List<NonmodelableExceptionRule> exceptions)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Mechanical.Duct))
                .WhereElementIsNotElementType()
                .Cast<Duct>()
                .Where(d => !MatchesAnyException(d, exceptions))
                .ToList();
        }

        /// <summary>
        /// Every non-type element in the document is scanned, so system names can come from any
        /// category that carries the parameter. A null filter keeps all names, and an empty filter
        /// keeps none.
        /// </summary>
        private static List<string> GetDistinctSystemNames(Document doc, string sysParam, IEnumerable<string>? filter)
        {
            if (string.IsNullOrWhiteSpace(sysParam))
                return [];

            // A case-insensitive set merges values such as "K1" and "k1" into whichever spelling
            // is seen first.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToList())
            {
                var p = el.LookupParameter(sysParam);
                // The display string is tried first, matching how MatchSystem reads the same
                // parameter later.
                var value = p?.AsValueString() ?? p?.AsString();
                if (!string.IsNullOrWhiteSpace(value))
                    names.Add(value);
            }

            var result = names.OrderBy(s => s).ToList();

            if (filter != null)
            {
                var filterSet = new HashSet<string>(filter, StringComparer.OrdinalIgnoreCase);
                return result.Where(s => filterSet.Contains(s)).ToList();
            }

            return result;
        }

        // ── Calculation methods ───────────────────────────────────────────────

        private double CalcPaintForPipes(List<Autodesk.Revit.DB.Plumbing.Pipe> pipes, string sysName, string sysParam, double coeff)
        {
            // Each pipe adds its outer surface area, pi times diameter times length in metres,
            // scaled by the coefficient. For a 0.1 ft outer diameter and 10 ft length: pi ×
            // 0.03048 × 3.048 ≈ 0.2919 m², times 0.1 gives ≈ 0.0292.
            double total = 0;
            foreach (var pipe in pipes)
            {
                if (!MatchSystem(pipe, sysParam, sysName)) continue;
                var diamM = GetOutsideDiameterFt(pipe) * FeetToMeters;
                var lenM = GetLengthFt(pipe) * FeetToMeters;
                total += Math.PI * diamM * lenM * coeff;
            }
            return total;
        }

        private double CalcFixturesForPipes(
            Document doc,
            List<Autodesk.Revit.DB.Plumbing.Pipe> pipes,
            string sysName,
            string sysParam,
            List<PipeFixtureRule> rules)
        {
            if (rules == null || rules.Count == 0)
                return 0;

            // Sorting ascending makes the first rule whose limit is at or above the diameter the
            // tightest band that fits. With limits 50 and 100, an 80 mm pipe takes the 100 rule,
            // and a 150 mm pipe, which exceeds every band, also falls back to the last, largest
            // rule.
            var sortedRules = rules.OrderBy(r => r.DiameterUpTo).ToList();

            // Revit insulation check: elements dependent on pipe
            var insFilter = new ElementCategoryFilter(BuiltInCategory.OST_PipeInsulations);

            double total = 0;
            foreach (var pipe in pipes)
            {
                if (!MatchSystem(pipe, sysParam, sysName)) continue;

                // This uses the pipe's Diameter property, whereas the paint routine prefers the
                // outer diameter parameter.
                var diamMm = pipe.Diameter * FeetToMm;
                var lenM = GetLengthFt(pipe) * FeetToMeters;

                // Any element in the pipe insulation category that depends on this pipe counts as
                // insulation and selects the insulated rate.
                bool hasInsulation = pipe.GetDependentElements(insFilter).Count > 0;
                var rule = sortedRules.FirstOrDefault(r => diamMm <= r.DiameterUpTo)
                           ?? sortedRules[sortedRules.Count - 1];

                // The chosen per-metre value times the length in metres, so 3 m at 2.5 per metre
                // adds 7.5.
                total += lenM * (hasInsulation ? rule.MassInsulated : rule.MassUninsulated);
            }
            return total;
        }

        private double CalcFixturesForDucts(
            List<Duct> ducts,
            string sysName,
            string sysParam,
            List<DuctFixtureRule> circularRules,
            List<DuctFixtureRule> rectRules)
        {
            // A null rule list stays null, and the checks below treat it the same as an empty one.
            var sortedCircular = circularRules != null ? circularRules.OrderBy(r => r.SizeUpTo).ToList() : null;
            var sortedRect = rectRules != null ? rectRules.OrderBy(r => r.SizeUpTo).ToList() : null;

            // The method returns early only when both shapes lack rules; if just one shape does,
            // ducts of that shape are skipped inside the loop.
            if ((sortedCircular == null || sortedCircular.Count == 0) &&
                (sortedRect == null || sortedRect.Count == 0))
                return 0;

            double total = 0;
            foreach (var duct in ducts)
            {
                if (!MatchSystem(duct, sysParam, sysName)) continue;

                var lenM = GetLengthFt(duct) * FeetToMeters;

                var paramWidth = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var paramHeight = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                var paramDiameter = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);

                // A duct counts as round when its diameter is positive and it has no positive
                // width, so a duct carrying both values is treated as rectangular.
                bool isCircular = paramDiameter != null && paramDiameter.HasValue && paramDiameter.AsDouble() > 0
                                  && (paramWidth == null || !paramWidth.HasValue || paramWidth.AsDouble() <= 0);

                if (isCircular)
                {
                    // The diameter is converted to millimetres before the shape's rule list is
                    // checked.
                    var diamMm = paramDiameter!.AsDouble() * FeetToMm;
                    if (sortedCircular == null || sortedCircular.Count == 0) continue;
                    var rule = sortedCircular.FirstOrDefault(r => diamMm <= r.SizeUpTo)
                               ?? sortedCircular[sortedCircular.Count - 1];
                    total += lenM * rule.MassPerMeter;
                }
                else if (paramWidth != null && paramWidth.HasValue && paramHeight != null && paramHeight.HasValue)
                {
                    if (sortedRect == null || sortedRect.Count == 0) continue;
                    var wMm = paramWidth.AsDouble() * FeetToMm;
                    var hMm = paramHeight.AsDouble() * FeetToMm;
                    // Rectangular bands are keyed by perimeter: 400 × 200 mm gives 1200 mm, which
                    // is matched against SizeUpTo the same way round diameters are. Ducts with
                    // neither a usable diameter nor both width and height add nothing.
                    var perim = 2.0 * (wMm + hMm);
                    var rule = sortedRect.FirstOrDefault(r => perim <= r.SizeUpTo)
                               ?? sortedRect[sortedRect.Count - 1];
                    total += lenM * rule.MassPerMeter;
                }
            }
            return total;
        }

        private double CalcEqualInsulation(
            Document doc,
            string sysName,
            string sysParam,
            string familyName,
            string typeName,
            List<NonmodelableExceptionRule> exceptions)
        {
            // At least one name is required, and a blank name acts as a wildcard for that part of
            // the match.
            if (string.IsNullOrWhiteSpace(familyName) && string.IsNullOrWhiteSpace(typeName))
                return 0;

            double total = 0;
            // InsulationLiningBase covers pipe insulation, duct insulation and duct lining, so
            // every such element is considered here.
            var insulations = new FilteredElementCollector(doc)
                .OfClass(typeof(InsulationLiningBase))
                .WhereElementIsNotElementType()
                .Cast<InsulationLiningBase>()
                .ToList();

            foreach (var ins in insulations)
            {
                // Insulation is not part of the pre-collected pipe and duct lists, so exception
                // rules are applied here for each element.
                if (MatchesAnyException(ins, exceptions)) continue;

                // Match by system: check the insulation element itself, then the host element
                if (!MatchSystemOnInsulation(doc, ins, sysParam, sysName)) continue;

                // Family and type names come from the element's type, and an element without a
                // resolvable type is skipped.
                var sym = doc.GetElement(ins.GetTypeId()) as ElementType;
                if (sym == null) continue;

                if (!string.IsNullOrWhiteSpace(familyName) && sym.FamilyName != familyName) continue;
                if (!string.IsNullOrWhiteSpace(typeName) && sym.Name != typeName) continue;

                // Only a double-valued quantity parameter is added; a missing, empty or
                // differently stored parameter contributes nothing.
                var qtyParam = ins.LookupParameter("ADSK_Количество");
                if (qtyParam != null && qtyParam.HasValue && qtyParam.StorageType == StorageType.Double)
                    total += qtyParam.AsDouble();
            }
            return total;
        }

        private double CalcDuctInsulationByDescription(
            Document doc,
            string sysName,
            string sysParam,
            string description,
            List<NonmodelableExceptionRule> exceptions)
        {
            // With a blank description every element would match, so the method returns 0 instead.
            if (string.IsNullOrWhiteSpace(description))
                return 0;

            double total = 0;
            var insulations = new FilteredElementCollector(doc)
                .OfClass(typeof(InsulationLiningBase))
                .WhereElementIsNotElementType()
                .Cast<InsulationLiningBase>()
                .ToList();

            foreach (var ins in insulations)
            {
                if (MatchesAnyException(ins, exceptions)) continue;

                // Only count insulation hosted on ducts
                if (doc.GetElement(ins.HostElementId) is not Autodesk.Revit.DB.Mechanical.Duct) continue;

                if (!MatchSystemOnInsulation(doc, ins, sysParam, sysName)) continue;

                // Check the Description parameter of the insulation type
                var sym = doc.GetElement(ins.GetTypeId());
                // A missing type or Description gives an empty string, which cannot contain the
                // non-blank description, so that element is skipped.
                var markParam = sym?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                var mark = markParam?.AsString() ?? string.Empty;
                // The description only has to appear somewhere in the type's Description,
                // case-insensitively.
                if (mark.IndexOf(description, StringComparison.OrdinalIgnoreCase) < 0) continue;

                var qtyParam = ins.LookupParameter("ADSK_Количество");
                if (qtyParam != null && qtyParam.HasValue && qtyParam.StorageType == StorageType.Double)
                    total += qtyParam.AsDouble();
            }
            return total;
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static bool MatchSystem(Autodesk.Revit.DB.Element element, string sysParam, string sysName)
        {
            // A blank parameter name lets every element match any system.
            if (string.IsNullOrWhiteSpace(sysParam)) return true;
            var p = element.LookupParameter(sysParam);
            // When the parameter is missing the value is empty, so the element never equals a
            // non-blank system name.
            var val = p?.AsValueString() ?? p?.AsString() ?? string.Empty;
            return string.Equals(val, sysName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchSystemOnInsulation(Document doc, InsulationLiningBase ins, string sysParam, string sysName)
        {
            // The insulation's own value is checked first; only if it does not match is the host
            // consulted, so insulation without the parameter takes its host's system.
            if (MatchSystem(ins, sysParam, sysName)) return true;
            var host = doc.GetElement(ins.HostElementId);
            return host != null && MatchSystem(host, sysParam, sysName);
        }

        /// <summary>
        /// Returns 0 when the length parameter is missing or unset, so such elements add nothing to
        /// the length-based totals.
        /// </summary>
        private static double GetLengthFt(Autodesk.Revit.DB.Element element)
        {
            var p = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            if (p == null || !p.HasValue) return 0;
            return p.AsDouble();
        }

        private static double GetOutsideDiameterFt(Autodesk.Revit.DB.Plumbing.Pipe pipe)
        {
            // Prefer the outside diameter parameter if available, else the pipe diameter
            var pCalc = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
            // A zero or unset outer diameter falls back to the pipe's Diameter property.
            if (pCalc != null && pCalc.HasValue && pCalc.AsDouble() > 0)
                return pCalc.AsDouble();
            return pipe.Diameter;
        }

        /// <summary>
        /// A single matching rule excludes the element. Rules with a blank parameter name, and
        /// rules naming a parameter the element lacks, are ignored rather than counted as matches.
        /// </summary>
        private static bool MatchesAnyException(Autodesk.Revit.DB.Element element, List<NonmodelableExceptionRule> exceptions)
        {
            if (exceptions == null || exceptions.Count == 0) return false;
            foreach (var rule in exceptions)
            {
                if (string.IsNullOrWhiteSpace(rule.Parameter)) continue;
                var p = element.LookupParameter(rule.Parameter);
                if (p == null) continue;
                if (CompareParameter(p, rule.Comparison, rule.Value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Numeric storage with a value that parses is compared as a number against the raw stored
        /// value, which is in internal units. A rule value of 100 on a length parameter is
        /// therefore compared against feet, not millimetres.
        /// </summary>
        private static bool CompareParameter(Autodesk.Revit.DB.Parameter p, ExceptionComparisonKind comparison, string value)
        {
            // Numeric comparison
            if (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer)
            {
                // NumberStyles.Any with the invariant culture accepts the comma as a thousands
                // separator, so "1,5" parses as 15, while "1.5" parses as 1.5.
                if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var numVal))
                {
                    var paramNum = p.StorageType == StorageType.Double ? p.AsDouble() : (double)p.AsInteger();
                    switch (comparison)
                    {
                        // Equality uses a 1e-9 tolerance so that stored doubles differing only by
                        // rounding noise still count as equal.
                        case ExceptionComparisonKind.Equals: return Math.Abs(paramNum - numVal) < 1e-9;
                        case ExceptionComparisonKind.NotEquals: return Math.Abs(paramNum - numVal) >= 1e-9;
                        case ExceptionComparisonKind.Greater: return paramNum > numVal;
                        case ExceptionComparisonKind.GreaterOrEqual: return paramNum >= numVal;
                        case ExceptionComparisonKind.Less: return paramNum < numVal;
                        case ExceptionComparisonKind.LessOrEqual: return paramNum <= numVal;
                    }
                }
            }

            // String comparison
            var paramStr = p.AsValueString() ?? p.AsString() ?? string.Empty;
            // Text comparisons are case-insensitive on the display string. Contains and the prefix
            // and suffix kinds reach here even for numeric parameters, while Greater, Less and
            // similar kinds with an unparsable value fall to false.
            return comparison switch
            {
                ExceptionComparisonKind.Equals => string.Equals(paramStr, value, StringComparison.OrdinalIgnoreCase),
                ExceptionComparisonKind.NotEquals => !string.Equals(paramStr, value, StringComparison.OrdinalIgnoreCase),
                ExceptionComparisonKind.Contains => paramStr.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0,
                ExceptionComparisonKind.NotContains => paramStr.IndexOf(value, StringComparison.OrdinalIgnoreCase) < 0,
                ExceptionComparisonKind.BeginsWith => paramStr.StartsWith(value, StringComparison.OrdinalIgnoreCase),
                ExceptionComparisonKind.EndsWith => paramStr.EndsWith(value, StringComparison.OrdinalIgnoreCase),
                _ => false,
            };
        }
    }
}
