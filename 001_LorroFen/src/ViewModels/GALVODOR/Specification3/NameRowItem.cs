/*
 * Wraps one NameRow of a naming formula for editing. Every structural action (select, move,
 * remove) is forwarded to the owning SpecRuleEditor, which also decides whether editing is
 * allowed.
 */
using LorroFen.Core.Specification;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>Строка формулы наименования: префикс, параметр, суффикс.</summary>
    public sealed partial class NameRowItem : ObservableObject
    {
        private readonly SpecRuleEditor _owner;

        [ObservableProperty] private bool _isSelected;

        public NameRowItem(SpecRuleEditor owner, NameRow row, int index)
        {
            _owner = owner;
            Row = row;
            Index = index;
        }

        public NameRow Row { get; }
        public int Index { get; }
        /// <summary>
        /// Index is zero-based and fixed at construction, while Number is the one-based label; for
        /// example, Index 2 shows as 3.
        /// </summary>
        public int Number => Index + 1;
        public bool Editable => _owner.Editable;

        /// <summary>Вычисляемые значения помечены «ƒ».</summary>
        public string ParameterText => Row.Computed ? "ƒ " + Row.Parameter : Row.Parameter;

        public string Prefix
        {
            get => Row.Prefix;
            set
            {
                // A write is dropped when the owner is read-only or the text is unchanged, with
                // null taken as empty, so RuleChanged fires only on a real edit. The row is
                // updated before the owner is told.
                if (!_owner.Editable || Row.Prefix == (value ?? string.Empty)) return;
                Row.Prefix = value ?? string.Empty;
                OnPropertyChanged();
                _owner.RuleChanged();
            }
        }

        public string Suffix
        {
            get => Row.Suffix;
            set
            {
                if (!_owner.Editable || Row.Suffix == (value ?? string.Empty)) return;
                Row.Suffix = value ?? string.Empty;
                OnPropertyChanged();
                _owner.RuleChanged();
            }
        }

        [RelayCommand]
        private void Select() => _owner.SelectRow(this);

        [RelayCommand]
        private void MoveUp() => _owner.MoveRow(this, -1);

        [RelayCommand]
        private void MoveDown() => _owner.MoveRow(this, +1);

        [RelayCommand]
        private void Remove() => _owner.RemoveRow(this);
    }
}
