/*
 * Main window for non-modelable types. It binds its view model and hands it two callbacks,
 * ShowEditorDialog and ShowExceptionsDialog. Each callback opens the editor or exceptions window
 * modally over this window and reports whether it closed with a true result, so the view model can
 * open dialogs without referring to window types.
 */
using LorroFen.Themes;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;
using System.Windows;
using System.Windows.Input;

namespace LorroFen.Views.GALVODOR.Nonmodelable
{
    public partial class NonmodelableWindow : Window
    {
        private readonly NonmodelableWindowViewModel _viewModel;

        public NonmodelableWindow(NonmodelableWindowViewModel viewModel)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = viewModel;
            _viewModel = viewModel;
            viewModel.ShowEditorDialog = editorVm =>
            {
                var editorWindow = new NonmodelableTypeEditorWindow(editorVm)
                {
                    Owner = this
                };
                return editorWindow.ShowDialog() == true;
            };
            viewModel.ShowExceptionsDialog = exceptionsVm =>
            {
                var win = new NonmodelableExceptionsWindow(exceptionsVm)
                {
                    Owner = this
                };
                return win.ShowDialog() == true;
            };
        }

        /// <summary>
        /// The command gets a null parameter, so which type it edits comes from view model state
        /// rather than from the clicked row.
        /// </summary>
        private void TypeRow_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            _viewModel.EditTypeCommand.Execute(null);
        }
    }
}
