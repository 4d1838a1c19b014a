/*
 * Describes a named parameter entry: IsAdded notifies bindings of changes through its
 * toolkit-generated property, while IsArea and Name do not.
 */
namespace LorroFen.ViewModels.GALVODOR.Specification {
    public partial class ParameterItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _isAdded;
        public bool IsArea { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
