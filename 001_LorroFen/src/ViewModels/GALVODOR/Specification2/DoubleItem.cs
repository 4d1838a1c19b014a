/*
 * Wraps a double in a toolkit-generated Value property that notifies bindings when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Specification2 {
    public partial class DoubleItem : ObservableObject {

        [ObservableProperty]
        private double _value;

        public DoubleItem() { }
        public DoubleItem(double v) {
            // Writing the field directly raises no change event during construction.
            _value = v;
        }
    }
}
