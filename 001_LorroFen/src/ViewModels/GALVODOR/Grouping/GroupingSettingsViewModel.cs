/*
 * Holds an editable copy of the grouping rules loaded from IConfigurationService, shown as four
 * tables: category mappings, family exceptions, nested-element rules and sort order. Load copies a
 * config into these collections. ApplyToConfig builds a new GroupingRulesConfig from them,
 * trimming fields and skipping blank rows, and saves it when asked. SyncSortItems keeps the sort
 * list equal to the set of group values the rules can produce while keeping the order the user has
 * set. IsRunning and ProgressText carry the state of a run for the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Services.GALVODOR.Grouping;

namespace LorroFen.ViewModels.GALVODOR.Grouping
{
    /// <summary>
    /// Правило для вложенных элементов одной категории — строка таблицы.
    /// </summary>
    public sealed class NestedRuleItem
    {
        /// <summary>
        /// The three behaviors a nested rule can take, in the order they are offered.
        /// </summary>
        public static IReadOnlyList<NestedBehavior> Behaviors { get; } =
            new[] { NestedBehavior.UseOwnCategory, NestedBehavior.InheritFromParent, NestedBehavior.FixedValue };

        public string CategoryName { get; set; } = string.Empty;
        public NestedBehavior Behavior { get; set; }
        public string Suffix { get; set; } = string.Empty;
        public string FixedValue { get; set; } = string.Empty;
    }

    /// <summary>
    /// Окно «Группировка»: редактируемая копия правил (категории, исключения по семействам,
    /// вложенные, порядок сортировки) и ход прогона.
    /// </summary>
    public sealed partial class GroupingSettingsViewModel : ObservableObject
    {
        private readonly IConfigurationService _configService;
        private readonly string _groupingParameter;
        /// <summary>
        /// The last config loaded or saved. It supplies Version and the fallback target parameter
        /// for ApplyToConfig.
        /// </summary>
        private GroupingRulesConfig _config;

        /// <param name="groupingParameter">Параметр группирования из «Настройка» → «Параметры спецификации».</param>
        public GroupingSettingsViewModel(IConfigurationService configService, string groupingParameter)
        {
            _configService = configService;
            // A null parameter becomes empty, so TargetParameterName falls back to the config's
            // own value.
            _groupingParameter = groupingParameter ?? string.Empty;
            Load(configService.GetConfig());
        }

        public ObservableCollection<CategoryMapping> CategoryMappings { get; } = new();
        public ObservableCollection<FamilyException> FamilyExceptions { get; } = new();
        public ObservableCollection<NestedRuleItem> NestedRules { get; } = new();
        public ObservableCollection<SortItem> SortItems { get; } = new();

        /// <summary>Параметр, в который пишется группа.</summary>
        public string TargetParameterName =>
            string.IsNullOrWhiteSpace(_groupingParameter) ? _config.TargetParameterName : _groupingParameter.Trim();

        /// <summary>
        /// Raising IsRunning also notifies IsIdle, its inverse.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsIdle))]
        private bool _isRunning;

        public bool IsIdle => !IsRunning;

        [ObservableProperty]
        private string _progressText = string.Empty;

        public void ReportProgress(string stage, int done, int total)
        {
            // For example ("Запись", 3, 10) gives "Запись: 3 из 10"; with a total of 0 or less
            // only the stage name is shown.
            ProgressText = total > 0 ? $"{stage}: {done} из {total}" : stage;
        }

        /// <summary>Правила из окна; save — сохранить их как настройки «Группировки».</summary>
        public GroupingRulesConfig ApplyToConfig(bool save)
        {
            // Runs first so SortOrder reflects the rules as they are edited now, not as last
            // loaded.
            SyncSortItems();
            // Mapping rows with a blank category are dropped and their text is trimmed, with a
            // null Value becoming empty. Exception rows with a blank substring are dropped, but
            // the substring is kept untrimmed.
            var config = new GroupingRulesConfig
            {
                Version = _config.Version,
                TargetParameterName = TargetParameterName,
                CategoryMappings = CategoryMappings.Where(m => !string.IsNullOrWhiteSpace(m.CategoryName))
                    .Select(m => new CategoryMapping { CategoryName = m.CategoryName.Trim(), Value = (m.Value ?? string.Empty).Trim() }).ToList(),
                FamilyExceptions = FamilyExceptions.Where(e => !string.IsNullOrWhiteSpace(e.SearchSubstring))
                    .Select(e => new FamilyException { SearchSubstring = e.SearchSubstring, AlternativeValue = e.AlternativeValue ?? string.Empty }).ToList(),
                SortOrder = SortItems.Select(s => s.Value).ToList(),
                NestedElementRules = new Dictionary<string, NestedElementRule>()
            };
            // Rules are keyed by trimmed category name, so two rows for the same category keep
            // only the later one.
            foreach (var rule in NestedRules.Where(r => !string.IsNullOrWhiteSpace(r.CategoryName)))
                config.NestedElementRules[rule.CategoryName.Trim()] = new NestedElementRule
                {
                    Behavior = rule.Behavior, Suffix = rule.Suffix ?? string.Empty, FixedValue = rule.FixedValue ?? string.Empty
                };

            // _config is replaced only when saving, so an unsaved result does not change later
            // Version or fallback values.
            if (save)
            {
                _configService.SaveConfig(config);
                _config = config;
            }
            return config;
        }

        /// <summary>
        /// Порядок сортировки — по всем группам, которые дают правила: прежние остаются на своих
        /// местах, новые добавляются в конец, ушедшие убираются.
        /// </summary>
        public void SyncSortItems()
        {
            // Collects every group value the rules can produce: all mapping values, the
            // alternative values of exceptions that have a substring, and the fixed values of
            // FixedValue rules. Blanks are removed and the rest trimmed and made distinct,
            // case-sensitively.
            var values = CategoryMappings.Select(m => m.Value)
                .Concat(FamilyExceptions.Where(e => !string.IsNullOrWhiteSpace(e.SearchSubstring)).Select(e => e.AlternativeValue))
                .Concat(NestedRules.Where(r => r.Behavior == NestedBehavior.FixedValue).Select(r => r.FixedValue))
                .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
                .Distinct().ToList();

            // Values no rule produces any more leave the sort list.
            foreach (var stale in SortItems.Where(s => !values.Contains(s.Value)).ToList())
                SortItems.Remove(stale);
            // Duplicate values keep only their first position.
            foreach (var duplicate in SortItems.GroupBy(s => s.Value).SelectMany(g => g.Skip(1)).ToList())
                SortItems.Remove(duplicate);
            // New values are appended in the order collected, so mapping values come before
            // exception and fixed values.
            foreach (var value in values.Where(v => SortItems.All(s => s.Value != v)))
                SortItems.Add(new SortItem { Value = value });
            UpdateOrderNumbers();
        }

        /// <summary>
        /// Renumbers positions 1..n in list order; call it again after the list is reordered.
        /// </summary>
        public void UpdateOrderNumbers()
        {
            for (int i = 0; i < SortItems.Count; i++)
                SortItems[i].OrderNumber = i + 1;
        }

        [RelayCommand]
        private void AddMapping() => CategoryMappings.Add(new CategoryMapping());

        [RelayCommand]
        private void RemoveMapping(CategoryMapping mapping) => CategoryMappings.Remove(mapping);

        [RelayCommand]
        private void AddException() => FamilyExceptions.Add(new FamilyException());

        [RelayCommand]
        private void RemoveException(FamilyException exception) => FamilyExceptions.Remove(exception);

        [RelayCommand]
        private void AddNestedRule() => NestedRules.Add(new NestedRuleItem());

        [RelayCommand]
        private void RemoveNestedRule(NestedRuleItem rule) => NestedRules.Remove(rule);

        /// <summary>Правила по умолчанию (в окне; сохраняются при записи).</summary>
        [RelayCommand]
        private void ResetToDefaults() => Load(_configService.GetDefaultConfig());

        /// <summary>
        /// Creates new row objects and copies fields instead of adding the config's own objects to
        /// the tables.
        /// </summary>
        private void Load(GroupingRulesConfig config)
        {
            _config = config;
            CategoryMappings.Clear();
            foreach (var m in config.CategoryMappings ?? new List<CategoryMapping>())
                CategoryMappings.Add(new CategoryMapping { CategoryName = m.CategoryName, Value = m.Value });
            FamilyExceptions.Clear();
            foreach (var e in config.FamilyExceptions ?? new List<FamilyException>())
                FamilyExceptions.Add(new FamilyException { SearchSubstring = e.SearchSubstring, AlternativeValue = e.AlternativeValue });
            NestedRules.Clear();
            foreach (var pair in config.NestedElementRules ?? new Dictionary<string, NestedElementRule>())
                NestedRules.Add(new NestedRuleItem
                {
                    CategoryName = pair.Key, Behavior = pair.Value.Behavior, Suffix = pair.Value.Suffix, FixedValue = pair.Value.FixedValue
                });
            SortItems.Clear();
            // The saved order is taken without blanks or duplicates; SyncSortItems then drops
            // values no rule produces and appends missing ones.
            foreach (var value in (config.SortOrder ?? new List<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct())
                SortItems.Add(new SortItem { Value = value });
            SyncSortItems();
            // Needed because TargetParameterName can fall back to the replaced _config.
            OnPropertyChanged(nameof(TargetParameterName));
        }
    }
}
