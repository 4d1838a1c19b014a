/*
 * Code-behind for the spec check window: applies the theme, binds the view model, and lets buttons
 * toggle two popups or close the window.
 */
using System.Windows;
using LorroFen.Themes;
using LorroFen.ViewModels.SpecCheck;

namespace LorroFen.Views.SpecCheck;

public partial class SpecCheckWindow : Window
{
    public SpecCheckWindow(SpecCheckViewModel viewModel)
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Each click flips IsOpen, so a second click closes the popup.
    /// </summary>
    private void CategoriesButton_Click(object sender, RoutedEventArgs e)
        => CategoriesPopup.IsOpen = !CategoriesPopup.IsOpen;

    private void ParamsButton_Click(object sender, RoutedEventArgs e)
        => ParamsPopup.IsOpen = !ParamsPopup.IsOpen;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
