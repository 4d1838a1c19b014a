/*
 * Shows the annotation view model, along with a settings popup that the settings button toggles
 * open or shut and that a close handler hides.
 */
using System.Windows;
using System.Windows.Controls;
using LorroFen.ViewModels.GALVODOR.AutoTag;

namespace LorroFen.Views.GALVODOR.AutoTag;

/// <summary>Главное окно автоматического аннотирования.</summary>
public partial class AutoTagWindow : Window {
    public AutoTagWindow(AutoTagViewModel viewModel) {
        Themes.LorrofenTheme.Apply(this);
        InitializeComponent();
        DataContext = viewModel;
        // Setting DialogResult closes a window opened with ShowDialog and hands true back to the
        // caller.
        viewModel.RequestClose += () => DialogResult = true;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e) {
        SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
    }

    private void ClosePopup(object sender, RoutedEventArgs e) {
        SettingsPopup.IsOpen = false;
    }
}
