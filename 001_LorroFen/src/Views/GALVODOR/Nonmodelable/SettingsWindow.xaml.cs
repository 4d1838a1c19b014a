/*
 * Binds the settings window to its view model and closes it when the view model raises Saved. Any
 * close with unsaved changes first asks whether to save, discard or return.
 */
using System.ComponentModel;
using System.Windows;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;
using LorroFen.Views.Common;

namespace LorroFen.Views.GALVODOR.Nonmodelable
{
    public partial class SettingsWindow : Window
    {
        private readonly NonmodelableSettingsViewModel _vm;

        public SettingsWindow(NonmodelableSettingsViewModel viewModel)
        {
            LorroFen.Themes.LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = _vm = viewModel;
            Closing += OnClosing;
            _vm.Saved += Close;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Несохранённые изменения: перед закрытием окно спрашивает, сохранить ли их.</summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!_vm.IsDirty) return;
            var choice = MessageDialog.Choose("Настройка", MessageKind.Question,
                "Сохранить изменения?",
                "Семейство, рабочий набор или параметры граф изменены и не сохранены.",
                new[] { "Сохранить и закрыть", "Закрыть без сохранения", "Вернуться" }, 0, 2);
            // Option 0 saves and keeps the window open if Save returns false. Any result other
            // than 0 or 1, including a negative one, cancels the close.
            if (choice == 0) e.Cancel = !_vm.Save();
            else if (choice != 1) e.Cancel = true;
        }
    }
}
