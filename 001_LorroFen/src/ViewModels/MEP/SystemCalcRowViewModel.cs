/*
 * Holds one system type's row in a calculation-level table: the level read at load, the level now
 * chosen, and the levels the type accepts. The constructor adds one option for each shared level,
 * marked by whether the type supports it. It adds one more enabled option when the loaded level is
 * not among them. Setting Level refreshes all options, raises the per-level flag notifications,
 * and then calls the Changed callback.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorroFen.Models.MEP;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// Одна строка сводной таблицы «Расчёт систем»: тип системы + выбор уровня,
    /// с которым Revit проведёт её в расчёт.
    /// </summary>
    public sealed partial class SystemCalcRowViewModel : ObservableObject
    {
        /// <summary>
        /// Set once in the constructor from the type's available levels; Supports and each option's
        /// availability flag read from it.
        /// </summary>
        private readonly HashSet<SystemCalcLevel> _available;

        /// <summary>Уровень на момент открытия окна — нужен, чтобы знать, что пользователь исправил.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChanged), nameof(WasText))]
        private SystemCalcLevel _originalLevel;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChanged), nameof(WasText))]
        private SystemCalcLevel _level;

        public long ElementIdValue { get; }
        public string Name { get; }
        public SystemKind Kind { get; }
        public int InstanceCount { get; }
        public string Classification { get; }
        public ObservableCollection<SystemCalcLevelOption> Options { get; } =
            new ObservableCollection<SystemCalcLevelOption>();

        /// <summary>
        /// Every kind other than Pipe is grouped under duct systems.
        /// </summary>
        public string GroupLabel => Kind != SystemKind.Pipe
            ? "Системы воздуховодов"
            : "Трубопроводные системы";
        public bool IsPipe => Kind == SystemKind.Pipe;
        public bool IsUnused => InstanceCount == 0;

        /// <summary>Подписывается владелец строки, чтобы узнавать о смене уровня.</summary>
        public System.Action Changed { get; set; }

        /// <summary>
        /// Compared with OriginalLevel, so a level set back to its loaded value counts as unchanged
        /// and WasText becomes empty.
        /// </summary>
        public bool IsChanged => Level != OriginalLevel;
        public string WasText => IsChanged ? "было: " + SystemCalculationViewModel.LevelLabel(OriginalLevel) : "";

        public SystemCalcRowViewModel(SystemCalcTypeInfo info)
        {
            ElementIdValue = info.ElementIdValue;
            Name = info.Name;
            Kind = info.Kind;
            InstanceCount = info.InstanceCount;
            Classification = info.Classification;
            // Backing fields are assigned directly, so no change notification or OnLevelChanged
            // runs while Options is still empty.
            _originalLevel = info.Level;
            _level = info.Level;
            _available = new HashSet<SystemCalcLevel>(info.AvailableLevels);

            foreach (var level in SystemCalculationViewModel.Levels)
                Options.Add(new SystemCalcLevelOption(this, level, _available.Contains(level)));

            // Уровень типа мог быть задан не по вариантам, которые стоят в таблице:
            // показываем то, что есть на самом деле.
            if (!SystemCalculationViewModel.Levels.Contains(info.Level))
                Options.Add(new SystemCalcLevelOption(this, info.Level, true));
        }

        public bool Supports(SystemCalcLevel level) => _available.Contains(level);

        /// <summary>Самый полный расчёт из доступных.</summary>
        public SystemCalcLevel FullestLevel
        {
            get
            {
                // Checked from fullest to narrowest; if All is unsupported but Performance is,
                // Performance wins; if none is supported, FirstOrDefault returns the enum's
                // default value.
                var order = new[] { SystemCalcLevel.All, SystemCalcLevel.Performance, SystemCalcLevel.Flow };
                return order.FirstOrDefault(Supports);
            }
        }

        partial void OnLevelChanged(SystemCalcLevel value)
        {
            foreach (var option in Options)
                option.Refresh();
            OnPropertyChanged(nameof(IsNone));
            OnPropertyChanged(nameof(IsFlow));
            OnPropertyChanged(nameof(IsPerformance));
            OnPropertyChanged(nameof(IsAll));
            // Called last, after the options and flags are updated, so the owner sees a consistent
            // row; skipped when nothing has subscribed.
            Changed?.Invoke();
        }
    }
}
