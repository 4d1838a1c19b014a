/*
 * Lets the user change the calculation level of pipe and duct system types in a Revit document and
 * then apply those changes. The window model wraps each type info in a row and shows the rows
 * through a grouped, filtered collection view. Its commands set levels on the target rows: the
 * selected rows that are still visible, or else every visible row. ApplyChanges sends only the
 * changed rows to the service and then resets the baseline of each row that succeeded.
 * SystemCalcLevelOption exposes one level of one row as a radio choice, reading and writing the
 * row's Level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Models.MEP;
using LorroFen.Services.MEP;
using LorroFen.ViewModels.GALVODOR.Specification3;
using LorroFen.Views.Common;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// Опция уровня расчётов для строки: радио с подсказкой про недоступность.
    /// </summary>
    public sealed class SystemCalcLevelOption : ObservableObject
    {
        /// <summary>
        /// The owning row, whose Level is the single source of truth for which option is selected.
        /// </summary>
        private readonly SystemCalcRowViewModel _row;

        public SystemCalcLevelOption(SystemCalcRowViewModel row, SystemCalcLevel level, bool isAvailable)
        {
            _row = row;
            Level = level;
            IsAvailable = isAvailable;
        }

        public SystemCalcLevel Level { get; }
        public string Label => SystemCalculationViewModel.LevelLabel(Level);
        public bool IsAvailable { get; }
        /// <summary>
        /// Null for available options, so only unavailable ones get a tooltip naming the row's
        /// classification.
        /// </summary>
        public string? Hint => IsAvailable ? null
            : $"Для классификации «{_row.Classification}» режим «{Label}» недоступен";

        public bool IsSelected
        {
            get => _row.Level == Level;
            set
            {
                // Turning the option off, or picking an unavailable one, leaves Level as it is.
                // Raising PropertyChanged makes the bound radio button re-read the getter and snap
                // back.
                if (value && IsAvailable)
                    _row.Level = Level;
                else
                    OnPropertyChanged();
            }
        }

        /// <summary>
        /// Called from outside when the row's Level changes, so every sibling option re-evaluates
        /// its selection.
        /// </summary>
        internal void Refresh() => OnPropertyChanged(nameof(IsSelected));
    }

    /// <summary>
    /// Окно «Вкл/выкл расчёты»: режим расчётов типа системы.
    /// </summary>
    public sealed partial class SystemCalculationViewModel : ObservableObject
    {
        public const string CommandTitle = "Вкл/выкл расчёты";
        /// <summary>
        /// These are the four levels offered as choices. Volume has a label but is not among them.
        /// </summary>
        public static readonly SystemCalcLevel[] Levels =
            { SystemCalcLevel.None, SystemCalcLevel.Flow, SystemCalcLevel.Performance, SystemCalcLevel.All };

        public static string LevelLabel(SystemCalcLevel level) => level switch
        {
            SystemCalcLevel.None => "Нет",
            SystemCalcLevel.Flow => "Только расход",
            SystemCalcLevel.Performance => "Производительность",
            SystemCalcLevel.All => "Все",
            SystemCalcLevel.Volume => "Объём",
            _ => level.ToString()
        };

        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly ISystemCalculationService _service;
        /// <summary>
        /// Rows last reported by SetSelection. It may include rows the current filter now hides.
        /// </summary>
        private List<SystemCalcRowViewModel> _selected = new();

        public ObservableCollection<SystemCalcRowViewModel> AllRows { get; } = new();
        public System.ComponentModel.ICollectionView RowsView { get; }
        public ObservableCollection<SpecOption<SystemKindFilter>> KindOptions { get; }

        [ObservableProperty] private string _searchText = "";
        [ObservableProperty] private SystemKindFilter _kindFilter;
        [ObservableProperty] private bool _onlyUsed;
        [ObservableProperty] private string _status = "";

        public SystemCalculationViewModel(Document doc, ISystemCalculationService service,
            IEnumerable<SystemCalcTypeInfo> types)
        {
            _doc = doc;
            _service = service;

            foreach (var t in types)
                AllRows.Add(new SystemCalcRowViewModel(t) { Changed = RefreshCounters });

            // The callback writes KindFilter, whose change handler marks the chosen option and
            // refreshes the view.
            KindOptions = SpecOptions.Create(
                new[]
                {
                    ("Все", SystemKindFilter.All, (string?)null),
                    ("Трубопроводы", SystemKindFilter.Pipe, null),
                    ("Воздуховоды", SystemKindFilter.Duct, null)
                }, SystemKindFilter.All, v => KindFilter = v);

            // The default view is shared with any other binding to AllRows, so the filter and
            // grouping apply there too.
            RowsView = CollectionViewSource.GetDefaultView(AllRows);
            RowsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SystemCalcRowViewModel.GroupLabel)));
            RowsView.Filter = FilterRow;
            // Raised once at construction so the counter and target texts show values before any
            // edit.
            RefreshCounters();
        }

        private bool FilterRow(object obj)
        {
            if (obj is not SystemCalcRowViewModel r) return false;
            // For example, with KindFilter set to Pipe, a Duct row is hidden; with All, no row is
            // hidden by kind.
            if (KindFilter == SystemKindFilter.Pipe && r.Kind != SystemKind.Pipe) return false;
            if (KindFilter == SystemKindFilter.Duct && r.Kind != SystemKind.Duct) return false;
            if (OnlyUsed && r.IsUnused) return false;
            // The search term is trimmed, so "  вент " matches names containing "вент" in any
            // letter case. An empty or blank term keeps the row.
            var term = SearchText?.Trim();
            return string.IsNullOrEmpty(term)
                   || r.Name.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        partial void OnSearchTextChanged(string value) => RefreshView();
        partial void OnKindFilterChanged(SystemKindFilter value)
        {
            SpecOptions.Mark(KindOptions, value);
            RefreshView();
        }
        partial void OnOnlyUsedChanged(bool value) => RefreshView();

        private void RefreshView()
        {
            // A filter change only takes effect after Refresh, and the target text depends on
            // which rows are visible.
            RowsView.Refresh();
            RefreshCounters();
        }

        private List<SystemCalcRowViewModel> VisibleRows => RowsView.Cast<SystemCalcRowViewModel>().ToList();

        public void SetSelection(IList selected)
        {
            _selected = selected.OfType<SystemCalcRowViewModel>().ToList();
            RefreshCounters();
        }

        /// <summary>Выделенные строки, а при пустом выделении — все показанные.</summary>
        private List<SystemCalcRowViewModel> Targets()
        {
            var visible = VisibleRows;
            // Selected rows hidden by the filter are ignored. For example, with 3 selected and 1
            // still visible, only that row is targeted; with none visible, every shown row is.
            var inView = _selected.Where(visible.Contains).ToList();
            return inView.Count > 0 ? inView : visible;
        }

        public string TargetsText
        {
            get
            {
                var visible = VisibleRows;
                // Uses the same rule as Targets, so the label counts exactly the rows a command
                // would touch.
                var selected = _selected.Count(visible.Contains);
                return selected > 0
                    ? $"Выделенным ({selected}):"
                    : $"Всем показанным ({visible.Count}):";
            }
        }

        // SDK: режим расчётов задаётся на типе и действует на все системы типа —
        // область у команды только «все системы выделенного типа».

        [RelayCommand]
        private void TurnAllOff() => SetLevel(SystemCalcLevel.None);

        [RelayCommand]
        private void TurnAllOn()
        {
            // Each target gets its own fullest level, so mixed rows can end up on different
            // levels.
            foreach (var r in Targets())
                r.Level = r.FullestLevel;
        }

        [RelayCommand]
        private void SetLevel(SystemCalcLevel level)
        {
            var skipped = 0;
            foreach (var r in Targets())
            {
                // Rows that do not support the level keep their current one and are only counted.
                if (r.Supports(level)) r.Level = level;
                else skipped++;
            }
            // For example, with 5 targets and 2 lacking Flow, the status reports 2 skipped. A run
            // with no skips clears an earlier message.
            Status = skipped > 0 ? $"Пропущено типов: {skipped} — режим «{LevelLabel(level)}» им недоступен." : "";
        }

        public int ChangedCount => AllRows.Count(r => r.IsChanged);
        public bool HasChanges => ChangedCount > 0;
        public string ChangesText => ChangedCount > 0
            ? $"Изменено типов: {ChangedCount}. Режим действует на все системы этого типа."
            : "Режим «Расчёты» задаётся на типе системы и действует на все его системы.";

        /// <summary>
        /// These properties are computed and have no backing field, so each must be announced by
        /// hand. The Apply and Reset buttons re-query HasChanges through NotifyCanExecuteChanged.
        /// </summary>
        private void RefreshCounters()
        {
            OnPropertyChanged(nameof(ChangedCount));
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(ChangesText));
            OnPropertyChanged(nameof(TargetsText));
            ApplyCommand.NotifyCanExecuteChanged();
            ResetCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand(CanExecute = nameof(HasChanges))]
        private void Reset()
        {
            foreach (var r in AllRows)
                r.Level = r.OriginalLevel;
            Status = "";
        }

        [RelayCommand(CanExecute = nameof(HasChanges))]
        private void Apply() => ApplyChanges();

        public bool ApplyChanges()
        {
            // Only changed rows are sent, carrying the element id and the new level.
            var changes = AllRows.Where(r => r.IsChanged)
                .Select(r => new SystemCalcChange { ElementIdValue = r.ElementIdValue, Level = r.Level })
                .ToList();
            // Nothing to send counts as success.
            if (changes.Count == 0) return true;

            List<ElementProcessingResult> results;
            // If the service throws, no row's baseline is touched, so every edit stays pending.
            try { results = _service.Apply(_doc, changes); }
            catch (Exception ex)
            {
                MessageDialog.Error(CommandTitle, "Изменения не применены", ex.Message, "");
                return false;
            }

            var failed = new List<string>();
            // Results are matched to changes by position.
            for (int i = 0; i < changes.Count && i < results.Count; i++)
            {
                // Looks up the row by element id to update it or name it in the failure list.
                var row = AllRows.First(r => r.ElementIdValue == changes[i].ElementIdValue);
                var result = results[i];
                if (result.Status is ProcessingStatus.Success or ProcessingStatus.AlreadySet)
                    row.OriginalLevel = row.Level;
                else
                    failed.Add(result.Status == ProcessingStatus.ElementOwned
                        ? $"{row.Name} — занят пользователем {result.ErrorMessage}"
                        : $"{row.Name} — {result.ErrorMessage}");
            }

            RefreshCounters();
            Status = $"Применено: {changes.Count - failed.Count}." +
                     (failed.Count > 0 ? $" Не применено: {failed.Count}." : "");

            if (failed.Count > 0)
            {
                MessageDialog.Warning(CommandTitle, "Применено не всё",
                    $"Не изменено типов: {failed.Count}.", string.Join("\n", failed));
                // Returns false for a partial failure, after the detail list has been shown one
                // entry per line.
                return false;
            }
            return true;
        }
    }
}
