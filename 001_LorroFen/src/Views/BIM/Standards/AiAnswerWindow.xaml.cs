/*
 * Shows the AI answer dialog and copies values by hand between its password box and the view
 * model's Key, since PasswordBox.Password cannot be bound.
 */
using System.Windows;
using LorroFen.ViewModels.BIM.Standards;
using LorroFen.Themes;

namespace LorroFen.Views.BIM.Standards
{
    public partial class AiAnswerWindow : Window
    {
        private readonly AiAnswerViewModel _vm;

        public AiAnswerWindow(AiAnswerViewModel viewModel)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = viewModel;
            viewModel.Owner = this;
            // _vm is set before the password box is filled because KeyBox_PasswordChanged reads
            // it.
            _vm = viewModel;
            KeyBox.Password = viewModel.StoredKey;
            viewModel.Key = viewModel.StoredKey;
            viewModel.KeyChanged = () =>
            {
                KeyBox.Password = viewModel.StoredKey;
                viewModel.Key = viewModel.StoredKey;
            };
            // However the window closes, the view model's Cancel is called.
            Closed += (_, _) => viewModel.Cancel();
        }

        private void KeyBox_PasswordChanged(object sender, RoutedEventArgs e) => _vm.Key = KeyBox.Password;
    }
}
