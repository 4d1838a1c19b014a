/*
 * Wraps a string in a toolkit-generated Value property that notifies bindings; the parameterless
 * constructor leaves it empty rather than null.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Specification2 {
    public partial class StringItem : ObservableObject {

        [ObservableProperty]
        private string _value = string.Empty;

        public StringItem() { }
        public StringItem(string v) {
            _value = v;
        }
    }
}
