/*
 * Hosts the standard editor and marks its view model dirty through Touch when the user edits a
 * control inside the form. Window-level handlers catch text, toggle and selection events bubbling
 * up from every descendant, and OnEdited drops those that are not user edits in the form. Closing
 * asks the view model to confirm discarding changes. The AI answer button runs a modal dialog and
 * applies its result to the current item.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LorroFen.ViewModels.BIM.Standards;
using LorroFen.Themes;

namespace LorroFen.Views.BIM.Standards
{
    public partial class StandardEditorWindow : Window
    {
        private readonly StandardEditorViewModel _vm;

        public StandardEditorWindow(StandardEditorViewModel viewModel)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            _vm = viewModel;
            DataContext = viewModel;
            viewModel.Owner = this;
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnEdited));
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnEdited));
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnEdited));
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnEdited));
        }

        private void OnEdited(object sender, RoutedEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;
            // The tree's own selection changes never count as an edit.
            if (source == null || source == Tree) return;
            if (source.Tag as string == "nodirty") return;
            // A change on a control that neither has keyboard focus nor is under the mouse, such
            // as a value set by a binding, is ignored.
            if (!source.IsKeyboardFocusWithin && !source.IsMouseOver) return;
            if (!Form.IsAncestorOf(source)) return;
            _vm?.Touch();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A null view model yields null, not false, so the window then closes freely.
            if (_vm?.ConfirmDiscard() == false) e.Cancel = true;
            base.OnClosing(e);
        }

        private void ExampleButton_Click(object sender, RoutedEventArgs e) => ExamplePopup.IsOpen = !ExamplePopup.IsOpen;
        private void ExampleMenu_Click(object sender, RoutedEventArgs e) => ExamplePopup.IsOpen = false;
        private void AddCheckButton_Click(object sender, RoutedEventArgs e) => AddCheckPopup.IsOpen = !AddCheckPopup.IsOpen;
        private void AddCheckMenu_Click(object sender, RoutedEventArgs e) => AddCheckPopup.IsOpen = false;

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void AiAnswer_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            var dialog = new AiAnswerViewModel(_vm.Current);
            var window = new AiAnswerWindow(dialog) { Owner = this };
            // Setting DialogResult closes the modal window and makes ShowDialog return true;
            // closing it any other way returns false.
            dialog.Close = () => { window.DialogResult = true; };
            if (window.ShowDialog() == true && dialog.Result != null)
                _vm.ApplyAnswer(dialog.Result, dialog.Text);
        }
    }
}
