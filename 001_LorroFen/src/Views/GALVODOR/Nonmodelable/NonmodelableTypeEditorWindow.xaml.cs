/*
 * Dialog for editing one type. It binds the editor view model and closes when that view model
 * raises CloseRequested, using the flag it sends as DialogResult so the opener learns whether the
 * edit was confirmed.
 */
using LorroFen.Themes;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;
using System.Windows;

namespace LorroFen.Views.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Диалоговое окно редактора типа.
    /// </summary>
    public partial class NonmodelableTypeEditorWindow : Window
    {
        public NonmodelableTypeEditorWindow(NonmodelableTypeEditorViewModel viewModel)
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
