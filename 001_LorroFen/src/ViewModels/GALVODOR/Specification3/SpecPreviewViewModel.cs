/*
 * Previews planned per-element changes, either as a filtered, capped list of element rows or as a
 * specification-style summary table. Show replaces the plan list, rebuilds the filter chips so
 * their labels carry fresh counts, rebuilds the visible list and reports every property as
 * changed. The mode, grouping and filter chips each call back into a setter that stores the
 * choice, re-marks its chips through SpecOptions.Mark and rebuilds. Selecting a row or summary
 * line hands element ids to the select callback given at construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using LorroFen.Core.Specification;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>
    /// The preview — one element per row, before anything is written.
    /// Selecting a row selects its element.
    /// </summary>
    public sealed partial class SpecPreviewViewModel : ObservableObject
    {
        /// <summary>The most rows the per-element list shows.</summary>
        private const int RowCap = 3000;

        /// <summary>
        /// Called with one id for a row, or with all ids behind a summary line.
        /// </summary>
        private readonly System.Action<IReadOnlyCollection<long>> _select;
        private IReadOnlyList<ElementPlan> _plans = System.Array.Empty<ElementPlan>();

        public ObservableCollection<SpecOption<PreviewFilter>> Filters { get; } = new ObservableCollection<SpecOption<PreviewFilter>>();

        public ObservableCollection<PreviewRow> Rows { get; } = new ObservableCollection<PreviewRow>();
        public ObservableCollection<SummaryItem> Summary { get; } = new ObservableCollection<SummaryItem>();

        [ObservableProperty]
        private string _capNote = string.Empty;

        public SpecPreviewViewModel(System.Action<IReadOnlyCollection<long>> select)
        {
            _select = select;

            // Modes and Grouping start on their false option, matching the false defaults of
            // IsSummary and BySystem.
            Modes = SpecOptions.Create(new[]
            {
                ("По элементам", false, (string?)null),
                ("Сводка, как в спецификации", true, (string?)null),
            }, false, v => SetSummary(v));

            Grouping = SpecOptions.Create(new[]
            {
                ("По наименованию", false, (string?)null),
                ("+ по системе", true, (string?)null),
            }, false, SetBySystem);

            // Built here so the chips exist before any plans arrive; their counts read zero until
            // Show rebuilds them.
            RebuildFilters();
        }

        public IReadOnlyList<ElementPlan> Plans => _plans;
        /// <summary>
        /// Counts every plan including skipped ones, whereas TotalCount leaves skipped plans out.
        /// </summary>
        public bool HasPlans => _plans.Count > 0;
        public bool IsEmpty => _plans.Count == 0;

        public int ChangeCount => _plans.Count(p => p.Status == PlanStatus.Change);
        public int SameCount => _plans.Count(p => p.Status == PlanStatus.Same);
        public int ProblemCount => _plans.Count(p => p.Status == PlanStatus.Problem);
        public int TotalCount => _plans.Count(p => p.Status != PlanStatus.Skipped);

        /// <summary>The count on the screen's badge — what is about to change.</summary>
        public string ChangeBadge => HasPlans ? $"{ChangeCount:N0}" : "—";

        /// <summary>Per-element or summary view.</summary>
        public ObservableCollection<SpecOption<bool>> Modes { get; }
        public ObservableCollection<SpecOption<bool>> Grouping { get; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsElements))]
        private bool _isSummary;

        [ObservableProperty]
        private bool _bySystem;

        [ObservableProperty]
        private PreviewFilter _filter;

        public bool IsElements => !IsSummary;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasResult))]
        private string _resultText = string.Empty;

        public bool HasResult => ResultText.Length > 0;

        public void Show(IReadOnlyList<ElementPlan> plans)
        {
            _plans = plans;
            RebuildFilters();
            Rebuild();
            // An empty property name signals that all properties changed, refreshing the counts,
            // badge, HasPlans and IsEmpty that derive from _plans.
            OnPropertyChanged(string.Empty);
        }

        private void RebuildFilters()
        {
            // Chip labels are fixed once built, so fresh counts need new chips; the current Filter
            // stays the marked one.
            Filters.Clear();
            foreach (var option in SpecOptions.Create(new[]
                {
                    ($"Все  {TotalCount:N0}", PreviewFilter.All, (string?)null),
                    ($"Изменится  {ChangeCount:N0}", PreviewFilter.Change, (string?)null),
                    ($"Без изменений  {SameCount:N0}", PreviewFilter.Same, (string?)null),
                    ($"Проблемы  {ProblemCount:N0}", PreviewFilter.Problem, (string?)null),
                }, Filter, f =>
                {
                    // Filter is stored before Rebuild reads it.
                    Filter = f;
                    SpecOptions.Mark(Filters, f);
                    Rebuild();
                }))
            {
                Filters.Add(option);
            }
        }

        private void SetSummary(bool summary)
        {
            // Setting IsSummary also raises IsElements, so bindings to either update.
            IsSummary = summary;
            SpecOptions.Mark(Modes, summary);
            Rebuild();
        }

        private void SetBySystem(bool bySystem)
        {
            BySystem = bySystem;
            SpecOptions.Mark(Grouping, bySystem);
            Rebuild();
        }

        private void Rebuild()
        {
            // Both lists and the note are cleared first, so only the list for the current mode
            // holds data.
            Rows.Clear();
            Summary.Clear();
            CapNote = string.Empty;

            if (IsSummary)
            {
                // Summary mode ignores Filter and the row cap; grouping by system is left to
                // SpecSummary.Build.
                foreach (var row in SpecSummary.Build(_plans, BySystem))
                {
                    Summary.Add(new SummaryItem(row));
                }

                return;
            }

            // Skipped plans never show; any filter value other than the three named ones lets
            // every remaining plan through.
            var shown = _plans.Where(p => p.Status != PlanStatus.Skipped && Filter switch
            {
                PreviewFilter.Change => p.Status == PlanStatus.Change,
                PreviewFilter.Same => p.Status == PlanStatus.Same,
                PreviewFilter.Problem => p.Status == PlanStatus.Problem,
                _ => true,
            }).ToList();

            // Example: with 4500 matching plans the first 3000 in plan order become rows and the
            // note reports 3000 of 4500.
            foreach (var plan in shown.Take(RowCap))
            {
                Rows.Add(new PreviewRow(plan));
            }

            if (shown.Count > RowCap)
            {
                CapNote = $"Показаны первые {RowCap:N0} из {shown.Count:N0}. Сузьте фильтр или область, чтобы увидеть остальные.";
            }
        }

        [RelayCommand]
        private void SelectRow(PreviewRow? row)
        {
            if (row != null)
            {
                _select(new[] { row.Id });
            }
        }

        [RelayCommand]
        private void SelectSummary(SummaryItem? item)
        {
            if (item != null)
            {
                _select(item.Ids.ToList());
            }
        }
    }

    public sealed class PreviewRow
    {
        public PreviewRow(ElementPlan plan)
        {
            var element = plan.Element;
            Id = element.Id;
            IdText = element.Id.ToString(CultureInfo.InvariantCulture);
            Category = SpecCategories.DisplayName(element.Category);
            Type = element.TypeName;
            System = element.SystemName ?? string.Empty;

            // Stays empty unless the name changes, so HasOldName shows the old name only for
            // renamed elements; the new name falls back to the current one.
            OldName = plan.NameChanged ? element.CurrentName ?? string.Empty : string.Empty;
            NewName = plan.NewName ?? element.CurrentName ?? string.Empty;

            OldQuantity = Number(element.CurrentQuantity, plan.Unit);
            NewQuantity = Number(plan.NewQuantity, plan.Unit);
            Unit = plan.Unit;

            // Example: one extra named Хомут with quantity 2 in шт renders as "+ доп. позиции:
            // Хомут — 2 шт".
            Extras = plan.Extras.Count == 0
                ? string.Empty
                : "+ доп. позиции: " + string.Join("; ",
                    plan.Extras.Select(x => $"{x.Name} — {x.Quantity:0.###} {x.Unit}"));

            Kind = plan.Status;
            // A problem row shows its first problem message, or a generic label when the list is
            // empty; any status not named here reads as skipped.
            Status = plan.Status switch
            {
                PlanStatus.Change => "Изменится",
                PlanStatus.Same => "Без изменений",
                PlanStatus.Problem => plan.Problems.FirstOrDefault() ?? "Проблема",
                _ => "Пропущен",
            };
        }

        /// <summary>
        /// Cubic metres get up to four decimals and other units three, trailing zeros dropped; a
        /// missing quantity shows as a dash.
        /// </summary>
        private static string Number(double? value, string unit) =>
            value?.ToString(unit == "м³" ? "0.####" : "0.###", CultureInfo.CurrentCulture) ?? "—";

        public long Id { get; }
        public string IdText { get; }
        public string Category { get; }
        public string Type { get; }
        public string System { get; }

        public string OldName { get; }
        public bool HasOldName => OldName.Length > 0;

        public string NewName { get; }

        public string OldQuantity { get; }
        public string NewQuantity { get; }
        public string Unit { get; }

        public string Extras { get; }
        public bool HasExtras => Extras.Length > 0;

        public PlanStatus Kind { get; }
        public string Status { get; }
        public bool IsChange => Kind == PlanStatus.Change;
        public bool IsProblem => Kind == PlanStatus.Problem;
        public bool IsSame => Kind == PlanStatus.Same;
    }

    /// <summary>One row of the specification-style summary.</summary>
    public sealed class SummaryItem
    {
        public SummaryItem(SummaryRow row)
        {
            // A null system leaves the text empty so HasSystem is false; an empty one is labelled
            // as having no system.
            System = row.System == null ? string.Empty : row.System.Length == 0 ? "Без системы" : $"Система {row.System}";
            Name = row.Name;
            Unit = row.Unit;
            // Pieces show whole numbers, cubic metres four decimals and other units two, all with
            // current-culture digit grouping; 1234.5 in м gives 1,234.50 under an English culture.
            Quantity = row.Unit switch
            {
                "шт" => row.Quantity.ToString("N0", CultureInfo.CurrentCulture),
                "м³" => row.Quantity.ToString("N4", CultureInfo.CurrentCulture),
                _ => row.Quantity.ToString("N2", CultureInfo.CurrentCulture),
            };
            Count = row.ElementIds.Count;
            Ids = row.ElementIds;
        }

        public string System { get; }
        public bool HasSystem => System.Length > 0;
        public string Name { get; }
        public string Unit { get; }
        public string Quantity { get; }
        public int Count { get; }
        public IReadOnlyList<long> Ids { get; }
    }
}
