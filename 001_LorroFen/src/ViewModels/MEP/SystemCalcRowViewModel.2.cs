using System;
using System.Collections.Generic;
using LorroFen.Models.MEP;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// Строка подбора типа расчета для одного типоразмера системы. Опции вычисляются из
    /// <see cref="SystemCalcTypeInfo.AvailableLevels"/>; выбор взаимоисключающий (радиокнопки),
    /// недоступные опции задизейблены.
    /// </summary>
    public sealed partial class SystemCalcRowViewModel : ObservableObject
    {
        public string GroupLabel => Kind == SystemGroupKind.Pipe ? "Трубопроводные системы" : "Системы воздуховодов";

        /// <summary>
        /// OriginalLevel is fixed at construction, so selecting the original level again clears the
        /// flag.
        /// </summary>
        public bool IsChanged => Level != OriginalLevel;

        public SystemCalcRowViewModel(SystemCalcTypeInfo info)
        {
            ElementIdValue = info.ElementIdValue;
            Name = info.Name;
            Kind = info.Kind;
            InstanceCount = info.InstanceCount;
            OriginalLevel = info.Level;
            // This sets the backing field rather than Level, so construction raises no
            // notifications and does not call Changed.
            _level = info.Level;
            // The available levels are copied into a set so later changes to info do not alter
            // which options are enabled.
            _available = new HashSet<SystemCalcLevel>(info.AvailableLevels);
        }

        /// <summary>Поддерживает ли тип данный уровень расчета (поле активно для этого уровня).</summary>
        public bool Supports(SystemCalcLevel level) => _available.Contains(level);

        /// <summary>
        /// These only drive whether each option is enabled; Level itself accepts any value.
        /// </summary>
        public bool CanNone => _available.Contains(SystemCalcLevel.None);
        public bool CanFlow => _available.Contains(SystemCalcLevel.Flow);
        public bool CanPerformance => _available.Contains(SystemCalcLevel.Performance);
        public bool CanAll => _available.Contains(SystemCalcLevel.All);

        /// <summary>
        /// Radio buttons also push false into the option being deselected; ignoring false keeps
        /// that from clearing the new choice, so exactly one option stays true.
        /// </summary>
        public bool IsNone
        {
            get => Level == SystemCalcLevel.None;
            set
            {
                if (value) Level = SystemCalcLevel.None;
            }
        }

        public bool IsFlow
        {
            get => Level == SystemCalcLevel.Flow;
            set
            {
                if (value) Level = SystemCalcLevel.Flow;
            }
        }

        public bool IsPerformance
        {
            get => Level == SystemCalcLevel.Performance;
            set
            {
                if (value) Level = SystemCalcLevel.Performance;
            }
        }

        public bool IsAll
        {
            get => Level == SystemCalcLevel.All;
            set
            {
                if (value) Level = SystemCalcLevel.All;
            }
        }

        [ObservableProperty]
        private SystemCalcLevel _level;

        /// <summary>
        /// The generator calls this only when the value actually differs, so re-selecting the
        /// current level raises nothing and does not call Changed.
        /// </summary>
        partial void OnLevelChanged(SystemCalcLevel value)
        {
            OnPropertyChanged(nameof(IsChanged));
            OnPropertyChanged(nameof(IsNone));
            OnPropertyChanged(nameof(IsFlow));
            OnPropertyChanged(nameof(IsPerformance));
            OnPropertyChanged(nameof(IsAll));
            Changed?.Invoke();
        }

        /// <summary>Вызывается после смены <see cref="Level"/>, чтобы VM пересчитал «грязность».</summary>
        public Action? Changed { get; set; }
    }
}
