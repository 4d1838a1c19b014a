using System.Windows;
using LorroFen.Themes;
using LorroFen.ViewModels.MEP;

namespace LorroFen.Views.MEP;

/// <summary>
/// Настройки команд соединения и поворота фитингов; ShowDialog возвращает true по ОК.
/// </summary>
public partial class NetworkToolsSettingsWindow : Window
{
    public NetworkToolsSettingsWindow(NetworkToolsSettingsViewModel viewModel)
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
