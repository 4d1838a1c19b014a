/*
 * Holds one editable target-parameter and template pair that belongs to a rule view model. Editing
 * either property calls the owner's NotifyChanged. The Remove command asks the owner to drop this
 * item. ToModel turns the current values back into a ParameterMapping. Example and IsExampleEmpty
 * are only set from outside.
 */
using Autodesk.Revit.DB;
using LorroFen.Core.SpaceManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.SpaceManager
{
    /// <summary>
    /// Одна строка списка параметров правила: куда записать (<see cref="TargetParameter"/>)
    /// и по какому шаблону (<see cref="Template"/>).
    /// </summary>
    public partial class ParameterMappingItemViewModel : ObservableObject
    {
        private readonly SpaceRuleItemViewModel _owner;

        /// <summary>Имя параметра, в который запишется результат.</summary>
        [ObservableProperty]
        private string _targetParameter;

        /// <summary>Шаблон значения.</summary>
        [ObservableProperty]
        private string _template;

        /// <summary>Пример результата.</summary>
        [ObservableProperty]
        private string _example = string.Empty;

        /// <summary>Пример вышел пустым.</summary>
        [ObservableProperty]
        private bool _isExampleEmpty;

        public ParameterMappingItemViewModel(
            SpaceRuleItemViewModel owner,
            ParameterMapping model)
        {
            _owner         = owner;
            // Assigning the backing fields, not the properties, means the change handlers do not
            // run, so the owner is not notified while loading.
            _targetParameter = model.TargetParameter;
            _template        = model.Template;
        }

        partial void OnTargetParameterChanged(string value) => _owner.NotifyChanged();

        partial void OnTemplateChanged(string value) => _owner.NotifyChanged();

        /// <summary>
        /// The toolkit generates a RemoveCommand from this method for the view to bind.
        /// </summary>
        [RelayCommand]
        private void Remove() => _owner.RemoveParameter(this);

        /// <summary>
        /// Only the target name is trimmed (" Name " becomes "Name"). The template keeps its
        /// whitespace, and null in either becomes empty.
        /// </summary>
        public ParameterMapping ToModel() => new ParameterMapping
        {
            TargetParameter = TargetParameter?.Trim() ?? string.Empty,
            Template        = Template ?? string.Empty
        };
    }
}
