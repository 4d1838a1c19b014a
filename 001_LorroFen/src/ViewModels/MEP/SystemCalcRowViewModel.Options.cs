/*
 * Exposes two boolean flags per calculation level for radio-button binding: a Can flag telling
 * whether that level is in _available, and an Is flag telling whether Level equals it. Every Is
 * flag is read from the single Level value, so at most one is true at a time.
 */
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
        /// <summary>
        /// Each Can flag runs a fresh Contains check on _available at every read.
        /// </summary>
        public bool CanNone => _available.Contains(SystemCalcLevel.None);
        public bool CanFlow => _available.Contains(SystemCalcLevel.Flow);
        public bool CanPerformance => _available.Contains(SystemCalcLevel.Performance);
        public bool CanAll => _available.Contains(SystemCalcLevel.All);

        public bool IsNone
        {
            get => Level == SystemCalcLevel.None;
            set
            {
                // A false value is ignored, so clearing one option never changes Level. Level
                // changes only when another option is set to true.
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
    }
}
