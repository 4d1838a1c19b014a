/*
 * Decides, without writing to the model, what name and quantity each element should get and
 * whether that differs from what it has now. The batch Plan runs in two passes. First come hosts
 * and other elements, keyed by Id. Then come pipe insulation, duct insulation and lining, whose
 * snapshots receive their host's planned new name before their own plan is built, so anything
 * reading HostName later sees the planned name. The single-element Plan resolves the category
 * rule, calculates the quantity and builds the name, with one line per stock length when the name
 * shows the piece length. It then compares the result with the current values to set change flags
 * and a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Specification
{
    /// <summary>
    /// Одна строка целевого набора: имя, количество и единица.
    /// Имя и единица сравниваются точно, количество — с допуском округления.
    /// </summary>
    public sealed class SpecLine
    {
        public SpecLine(string name, double? quantity, string unit)
        {
            Name = name;
            Quantity = quantity;
            Unit = unit;
        }
        public string Name { get; }
        public double? Quantity { get; }
        public string Unit { get; }

        /// <summary>
        /// A null quantity counts as 0 on both sides, so null and 0 match. Names and units must
        /// match exactly, case included.
        /// </summary>
        public bool SameAs(SpecLine other) =>
            string.Equals(Name, other.Name, StringComparison.Ordinal)
            && string.Equals(Unit, other.Unit, StringComparison.Ordinal)
            && Math.Abs((Quantity ?? 0) - (other.Quantity ?? 0)) <= 1e-6;
    }

    /// <summary>
    /// План по одному элементу: что записать и какие проблемы найдены.
    /// </summary>
    public sealed class ElementPlan
    {
        /// <summary>
        /// Plans that return early stay Skipped.
        /// </summary>
        public PlanStatus Status { get; set; } = PlanStatus.Skipped;
        /// <summary>Новое имя элемента, null — менять нечего.</summary>
        public string NewName { get; set; }
        /// <summary>
        /// When lines are built per stock length, this holds only the first line's count, not the
        /// total.
        /// </summary>
        public double? NewQuantity { get; set; }
        /// <summary>Откуда взято правило.</summary>
        public RuleSource RuleSource { get; set; }
        public string Unit { get; set; } = string.Empty;
        public PiecePlan Pieces { get; set; }
        /// <summary>Пропущенные строки наименования.</summary>
        public IReadOnlyList<string> SkippedRows { get; set; } = Array.Empty<string>();
        /// <summary>Целевой набор строк элемента.</summary>
        public List<SpecLine> Lines { get; } = new List<SpecLine>();
        /// <summary>Строки целевого набора сверх первой.</summary>
        public List<SpecLine> Extras { get; } = new List<SpecLine>();
        /// <summary>
        /// These flags compare the plan with the element's current values. If any is set and there
        /// are no problems, the status is Change.
        /// </summary>
        public bool NameChanged { get; set; }
        public bool QuantityChanged { get; set; }
        public bool ExtrasChanged { get; set; }
        public List<string> Problems { get; } = new List<string>();

        public ElementPlan(ElementSnapshot element)
        {
            Element = element;
        }
        public ElementSnapshot Element { get; }
    }

    /// <summary>
    /// Только чтение модели: план наименований и количеств для каждого элемента.
    /// </summary>
    public static class SpecPlanner
    {
        /// <summary>
        /// The same tolerance SpecLine.SameAs uses, so quantity and extras comparisons agree.
        /// </summary>
        const double QuantityTolerance = 1e-6;

        /// <summary>
        /// Изоляция и облицовка планируются после хозяев: им передаётся новое имя хозяина.
        /// </summary>
        public static List<ElementPlan> Plan(SpecSettings settings, IEnumerable<ElementSnapshot> elements)
        {
            // Materialised once because the elements are walked twice.
            var snapshots = elements.ToList();
            // Holds only non-insulation plans. A repeated Id keeps the later plan.
            var byId = new Dictionary<long, ElementPlan>();
            // Indexed by input position, so the returned list keeps the input order whichever pass
            // fills each slot.
            var plans = new ElementPlan[snapshots.Count];
            for (var i = 0; i < snapshots.Count; i++)
            {
                if (IsInsulation(snapshots[i].Category))
                {
                    continue;
                }
                plans[i] = Plan(settings, snapshots[i]);
                byId[snapshots[i].Id] = plans[i];
            }
            for (var i = 0; i < snapshots.Count; i++)
            {
                var e = snapshots[i];
                if (!IsInsulation(e.Category))
                {
                    continue;
                }
                // The host is looked up only within this same batch, and only when its plan sets a
                // new name. Otherwise the snapshot's HostName stays as it came.
                if (e.HostId is long hostId && byId.TryGetValue(hostId, out var host)
                    && host.NewName != null)
                {
                    // This writes into the caller's snapshot object, which is why insulation has
                    // to wait for the first pass.
                    e.HostName = host.NewName;
                }
                plans[i] = Plan(settings, e);
            }
            return plans.ToList();
        }

        static bool IsInsulation(SpecCategory c) =>
            c == SpecCategory.PipeInsulation || c == SpecCategory.DuctInsulation || c == SpecCategory.DuctLining;

        /// <summary>
        /// План одного элемента по правилу его категории.
        /// </summary>
        public static ElementPlan Plan(SpecSettings settings, ElementSnapshot e)
        {
            var plan = new ElementPlan(e);
            // If the category has no settings or is disabled, the plan stays Skipped with no lines
            // and no rule source recorded.
            var category = settings.Get(e.Category);
            if (category == null || !category.Enabled)
            {
                return plan;                    // skip
            }
            var rule = category.Resolve(e.TypeKey, out var source);
            plan.RuleSource = source;
            // A rule that fills neither name nor quantity is skipped before any calculation.
            if (!rule.Name.Fill && !rule.Quantity.Fill)
            {
                return plan;                    // нечего заполнять — пропуск
            }
            var refs = settings.References;
            QuantityResult quantity = null;
            // A failed quantity still records its unit and adds its message. It leaves Value null,
            // so no new quantity is set below.
            if (rule.Quantity.Fill)
            {
                quantity = QuantityCalculator.Calculate(rule.Quantity, e, refs);
                plan.Unit = quantity.Unit;
                plan.Pieces = quantity.Pieces;
                if (quantity.Problem != null)
                {
                    plan.Problems.Add(quantity.Problem);
                }
            }
            // Per-length naming needs a name to fill, a piece plan, and a computed name row for
            // the piece-length parameter. Otherwise the element gets a single name.
            var targetLength = rule.Name.Fill
                && plan.Pieces != null
                && rule.Name.Rows.Any(r => r.Computed && r.Parameter == "Длина изделия");
            if (rule.Name.Fill)
            {
                if (targetLength)
                {
                    // Для каждого мерного отрезка — своя строка с его длиной в наименовании.
                    var skipped = new List<string>();
                    foreach (var part in plan.Pieces.Parts)
                    {
                        // Passes this part's length, formatted with 0 decimals, to Lookup as an
                        // extra value under that parameter name.
                        var extra = new Dictionary<string, string>
                        {
                            ["Длина изделия"] = refs.FormatNumber(part.LengthMm, 0),
                        };
                        var result = NameBuilder.Build(rule.Name.Rows,
                            r => NameBuilder.Lookup(r, e, refs, extra));
                        // Skipped rows are merged across parts without duplicates, in first-seen
                        // order.
                        foreach (var s in result.Skipped)
                        {
                            if (!skipped.Contains(s))
                            {
                                skipped.Add(s);
                            }
                        }
                        plan.Lines.Add(new SpecLine(result.Value, part.Count, plan.Unit));
                    }
                    plan.SkippedRows = skipped;
                    // The planner lists the longest length first. So for parts 3000 mm × 2 and 500
                    // mm × 1, the element is named for 3000 with quantity 2, and the 500 line goes
                    // to Extras.
                    plan.NewName = plan.Lines[0].Name;   // элемент получает первую строку, остальные — Extras
                    plan.Extras.AddRange(plan.Lines.Skip(1));
                }
                else
                {
                    var result = NameBuilder.Build(rule.Name.Rows,
                        r => NameBuilder.Lookup(r, e, refs, null));
                    plan.SkippedRows = result.Skipped;
                    // An empty name is a problem and leaves NewName null instead of writing an
                    // empty value.
                    if (result.Value.Length == 0)
                    {
                        plan.Problems.Add("Наименование получилось пустым");
                    }
                    else
                    {
                        plan.NewName = result.Value;
                    }
                }
            }
            if (quantity?.Value != null)
            {
                plan.NewQuantity = targetLength ? plan.Lines[0].Quantity : quantity.Value;
            }
            // Without per-length lines, the target set is a single line from the new values,
            // falling back to the current ones.
            if (plan.Lines.Count == 0)
            {
                plan.Lines.Add(new SpecLine(
                    plan.NewName ?? e.CurrentName ?? string.Empty,
                    plan.NewQuantity ?? e.CurrentQuantity,
                    plan.Unit));
            }
            // A read-only name or quantity is a problem only when the planned value differs. A
            // null planned value never counts as unchanged.
            var nameUnchanged = plan.NewName != null && string.Equals(plan.NewName, e.CurrentName, StringComparison.Ordinal);
            var quantityUnchanged = plan.NewQuantity is double nq && e.CurrentQuantity is double cq
                && Math.Abs(nq - cq) <= QuantityTolerance;
            if (rule.Name.Fill && !e.NameWritable && !nameUnchanged)
            {
                plan.Problems.Add(e.NameUnwritableReason
                    ?? $"Нет параметра «{settings.TargetNameParameter}» или он только для чтения");
            }
            if (rule.Quantity.Fill && !e.QuantityWritable && !quantityUnchanged)
            {
                // When both values are known, the current and wanted quantities are appended with
                // up to three decimals.
                plan.Problems.Add((e.QuantityUnwritableReason
                    ?? $"Нет параметра «{settings.TargetQuantityParameter}» или он только для чтения")
                    + (e.CurrentQuantity is double cur && plan.NewQuantity is double want
                        ? $": сейчас {cur:0.###}, нужно {want:0.###}" : string.Empty));
            }
            // A non-empty BorrowedBy is a problem whether or not anything changes.
            if (!string.IsNullOrEmpty(e.BorrowedBy))
            {
                plan.Problems.Add($"Занят: {e.BorrowedBy}");
            }
            // A null current name compares as empty here, so a new name on an unnamed element
            // counts as a change.
            plan.NameChanged = plan.NewName != null && !string.Equals(plan.NewName, e.CurrentName ?? string.Empty, StringComparison.Ordinal);
            // If either quantity is missing, this counts as changed only when a new quantity
            // exists.
            plan.QuantityChanged = plan.NewQuantity is double pq && e.CurrentQuantity is double currentQ
                ? Math.Abs(pq - currentQ) > QuantityTolerance
                : plan.NewQuantity != null;
            // Extras are compared as a multiset, so their order does not matter.
            plan.ExtrasChanged = !SameSet(plan.Extras, e.CurrentExtras);
            // Any problem outranks changes. With no problem and no change, the status is Same.
            plan.Status = plan.Problems.Count > 0
                ? PlanStatus.Problem
                : (plan.NameChanged || plan.QuantityChanged || plan.ExtrasChanged ? PlanStatus.Change : PlanStatus.Same);
            return plan;
        }

        /// <summary>
        /// Тот же состав и те же количества в любом порядке.
        /// </summary>
        static bool SameSet(IReadOnlyList<SpecLine> planned, IReadOnlyList<SpecLine> current)
        {
            // Different counts fail at once. Otherwise each planned line uses up one matching
            // current line, so duplicates must match in number: planned [A, A] against current [A,
            // B] fails on the second A.
            if (planned.Count != current.Count)
            {
                return false;
            }
            // Copied so that matched lines can be removed without altering the caller's list.
            var left = current.ToList();
            foreach (var line in planned)
            {
                var index = left.FindIndex(c => c.SameAs(line));
                if (index < 0)
                {
                    return false;
                }
                left.RemoveAt(index);
            }
            return true;
        }
    }
}
