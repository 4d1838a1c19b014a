/*
 * Dialog for the exceptions view model. It binds the view model and closes itself when the view
 * model raises CloseRequested, passing that bool on as DialogResult so the caller's ShowDialog
 * returns it.
 */
using LorroFen.Themes;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;
using System.Windows;

namespace LorroFen.Views.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Диалог исключений.
    /// </summary>
    public partial class NonmodelableExceptionsWindow : Window
    {
        public NonmodelableExceptionsWindow(NonmodelableExceptionsViewModel viewModel)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseRequested += confirmed =>
            {
                DialogResult = confirmed;
                Close();
            };
        }
    }
}
