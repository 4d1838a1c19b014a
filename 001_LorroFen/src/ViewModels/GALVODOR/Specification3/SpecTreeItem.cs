/*
 * A single node type serves all three kinds of rows in a flat tree. The static factories set
 * exactly one of IsSection, IsCategory or IsType, together with the data that kind needs. Category
 * nodes carry the toggle and enabled-changed callbacks, while section and type nodes get null
 * callbacks, so Toggle and IsOn changes have no effect on them. Type nodes share their category's
 * Rules object.
 */
using System;
using LorroFen.Core.Specification;
using LorroFen.Services.GALVODOR.Specification3;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>
    /// Узел дерева окна: заголовок раздела, категория или тип. Дерево плоское — окно
    /// перестраивает его при раскрытии категории.
    /// </summary>
    public sealed partial class SpecTreeItem : ObservableObject
    {
        private readonly Action<SpecTreeItem> _toggle;
        private readonly Action _enabledChanged;
        private string _sectionTitle = string.Empty;

        private SpecTreeItem(Action<SpecTreeItem> toggle, Action enabledChanged)
        {
            _toggle = toggle;
            _enabledChanged = enabledChanged;
        }

        public static SpecTreeItem Section(string title)
            => new SpecTreeItem(null, null) { IsSection = true, _sectionTitle = title };

        public static SpecTreeItem ForCategory(CategoryRules rules, CategoryOverview overview, bool expanded,
            Action<SpecTreeItem> toggle, Action enabledChanged)
            => new SpecTreeItem(toggle, enabledChanged)
            {
                IsCategory = true, Rules = rules, Overview = overview, IsExpanded = expanded
            };

        public static SpecTreeItem ForType(CategoryRules rules, CategoryOverview overview, TypeOverview type)
            => new SpecTreeItem(null, null) { IsType = true, Rules = rules, Overview = overview, Type = type };

        public bool IsSection { get; private init; }
        public bool IsCategory { get; private init; }
        public bool IsType { get; private init; }

        public CategoryRules Rules { get; private init; }
        public CategoryOverview Overview { get; private init; }
        public TypeOverview Type { get; private init; }

        /// <summary>Задаётся окном при построении дерева; сам узел его не меняет.</summary>
        public bool IsExpanded { get; private init; }

        public string Name => IsSection ? _sectionTitle
            : IsType ? Type.Name
            : SpecCategories.DisplayName(Rules.Category);

        /// <summary>
        /// Counts use the "N0" format: whole numbers with the current culture's group separator.
        /// Sections show nothing.
        /// </summary>
        public string CountText => IsSection ? string.Empty
            : IsType ? Type.Count.ToString("N0") : Overview.Count.ToString("N0");

        /// <summary>Тип со своим правилом помечается в дереве.</summary>
        public bool HasOwnRule => IsType && Rules.HasOwnRule(Type.Key);

        public string SourceText => !IsType ? string.Empty : HasOwnRule ? "своё" : "как у категории";

        /// <summary>
        /// One glyph is used for expanded nodes and another for collapsed ones; IsExpanded never
        /// changes after construction.
        /// </summary>
        public string ExpandGlyph => IsExpanded ? "\uE70D" : "\uE76C";

        /// <summary>Категория включена в расчёт.</summary>
        public bool IsOn
        {
            // Sections have no Rules and read as on; a type node reports its category's Enabled
            // flag.
            get => Rules?.Enabled ?? true;
            set
            {
                // Only category nodes accept the change, and an unchanged value is ignored, so the
                // callback runs once per real switch.
                if (!IsCategory || Rules.Enabled == value) return;
                Rules.Enabled = value;
                OnPropertyChanged(nameof(IsOn));
                _enabledChanged?.Invoke();
            }
        }

        [RelayCommand]
        private void Toggle() => _toggle?.Invoke(this);

        /// <summary>
        /// Raises change notifications for the four values derived from Rules and the overviews, so
        /// bindings re-read them after those objects change outside this node.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(IsOn));
            OnPropertyChanged(nameof(HasOwnRule));
            OnPropertyChanged(nameof(SourceText));
            OnPropertyChanged(nameof(CountText));
        }
    }
}
