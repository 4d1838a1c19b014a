/*
 * Wraps one SpaceRule for editing. Each change to the name, condition, templates or parameter list
 * calls the owner's callback; the space manager passes RebuildPreview as that callback. Parameter
 * rows receive this instance, so they can remove themselves and report their own edits through
 * NotifyChanged. ToModel builds a new SpaceRule from the edited state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using LorroFen.Core.SpaceManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.SpaceManager
{
    /// <summary>
    /// Редактируемое правило: название, условие, шаблоны номера и имени, параметры.
    /// Каждая правка сообщает владельцу, чтобы тот перестроил предпросмотр.
    /// </summary>
    public partial class SpaceRuleItemViewModel : ObservableObject
    {
        /// <summary>
        /// The owner's callback. NotifyChanged tolerates null here.
        /// </summary>
        private readonly Action _changed;

        [ObservableProperty] private string _name;
        [ObservableProperty] private bool _hasCondition;
        [ObservableProperty] private string _conditionParameter;
        [ObservableProperty] private EnumOption<ConditionOperator> _operator;
        [ObservableProperty] private string _conditionValue;
        [ObservableProperty] private string _numberTemplate;
        [ObservableProperty] private string _nameTemplate;

        public SpaceRuleItemViewModel(SpaceRule rule, Action changed)
        {
            // Backing fields are set directly, so neither the On…Changed hooks nor the callback
            // fire during construction.
            _changed = changed;
            _name = rule.Name;
            _hasCondition = rule.Condition != null;
            _conditionParameter = rule.Condition?.ParameterName ?? string.Empty;
            // A rule without a condition starts with the IsFilled operator and empty texts, which
            // is what the user sees when they switch the condition on.
            _operator = SpaceManagerOptions.Operator(rule.Condition?.Operator ?? ConditionOperator.IsFilled);
            _conditionValue = rule.Condition?.Value ?? string.Empty;
            _numberTemplate = rule.NumberTemplate;
            _nameTemplate = rule.NameTemplate;
            foreach (var mapping in rule.Parameters)
                Parameters.Add(new ParameterMappingItemViewModel(this, mapping));
        }

        public ObservableCollection<ParameterMappingItemViewModel> Parameters { get; } = new();

        public IReadOnlyList<EnumOption<ConditionOperator>> Operators => SpaceManagerOptions.Operators;

        /// <summary>
        /// Derived from Operator, so OnOperatorChanged raises its change notification.
        /// </summary>
        public bool NeedsValue => RuleCondition.NeedsValue(Operator?.Value ?? ConditionOperator.IsFilled);

        public void NotifyChanged() => _changed?.Invoke();

        public void RemoveParameter(ParameterMappingItemViewModel item)
        {
            // Notifies only when the item was actually in the list.
            if (Parameters.Remove(item)) NotifyChanged();
        }

        [RelayCommand]
        private void AddParameter()
        {
            Parameters.Add(new ParameterMappingItemViewModel(this, new ParameterMapping()));
            NotifyChanged();
        }

        partial void OnNameChanged(string value) => NotifyChanged();
        partial void OnHasConditionChanged(bool value) => NotifyChanged();
        partial void OnConditionParameterChanged(string value) => NotifyChanged();
        partial void OnConditionValueChanged(string value) => NotifyChanged();
        partial void OnNumberTemplateChanged(string value) => NotifyChanged();
        partial void OnNameTemplateChanged(string value) => NotifyChanged();

        partial void OnOperatorChanged(EnumOption<ConditionOperator> value)
        {
            OnPropertyChanged(nameof(NeedsValue));
            NotifyChanged();
        }

        /// <summary>
        /// The condition is emitted only when HasCondition is set; otherwise it is null, even if
        /// its fields hold text. Names are trimmed, templates are not, and null strings become
        /// empty.
        /// </summary>
        public SpaceRule ToModel() => new SpaceRule
        {
            Name = Name?.Trim() ?? string.Empty,
            Condition = HasCondition
                ? new RuleCondition
                {
                    ParameterName = ConditionParameter?.Trim() ?? string.Empty,
                    Operator = Operator?.Value ?? ConditionOperator.IsFilled,
                    Value = ConditionValue ?? string.Empty,
                }
                : null,
            NumberTemplate = NumberTemplate ?? string.Empty,
            NameTemplate = NameTemplate ?? string.Empty,
            Parameters = Parameters.Select(p => p.ToModel()).ToList(),
        };
    }
}
