using LorroFen.Services.GALVODOR.Nonmodelable;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable
{
    /// <summary>
    /// One target-family parameter to be filled, shown as a ComboBox whose options are that family's
    /// own parameters.
    ///
    /// Captures the target by object reference at construction.
    /// </summary>
    public sealed class NmMappingRow : ObservableObject
    {
        private readonly NonmodelableSettingsViewModel _owner;

        public NmMappingRow(NonmodelableSettingsViewModel owner, NmFamilyField field)
        {
            _owner = owner;
            Field  = field;
        }

        public NmFamilyField Field { get; }

        /// <summary>Human label of the field.</summary>
        public string Label => Field.Label;

        /// <summary>Whether the field must be filled.</summary>
        public bool Required => Field.Required;
        public string Hint => Field.Hint;

        /// <summary>The family's parameters offered as choices.</summary>
        public ObservableCollection<string> Options => _owner.FamilyParameters;

        public string Value
        {
            // The row caches nothing and reads the owner's current Settings each time, so Refresh
            // alone brings it up to date.
            get => Field.Get(_owner.Settings);
            set
            {
                // A null never overwrites the stored value, and setting the same value again
                // raises no change and skips MappingChanged.
                if (value is null || value == Field.Get(_owner.Settings)) return;
                Field.Set(_owner.Settings, value);
                OnPropertyChanged();
                // Settings already holds the new value, so the owner sees the updated mapping.
                _owner.MappingChanged();
            }
        }

        /// <summary>A name is chosen that this family does not have, or a required field is empty.</summary>
        public bool IsMissing => _owner.HasSymbol && !string.IsNullOrWhiteSpace(Value)
                                 ? !_owner.FamilyParameters.Contains(Value)
                                 : _owner.HasSymbol && Required;

        /// <summary>
        /// Whitespace-only counts as empty, as in IsMissing.
        /// </summary>
        public string MissingText => string.IsNullOrWhiteSpace(Value) ? "не выбран" : "нет в семействе";

        /// <summary>Called after Settings is replaced wholesale, which replaces every row's value.</summary>
        public void Refresh()
        {
            OnPropertyChanged(string.Empty);   // all bindings on this row
        }
    }
}
