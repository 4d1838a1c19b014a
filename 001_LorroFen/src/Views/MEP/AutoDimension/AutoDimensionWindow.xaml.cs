/*
 * Code-behind for the auto-dimension dialog: it uses the supplied view model as DataContext,
 * toggles two popups and a view-model flag, and ends the dialog with a true result on Run.
 */
using System.Windows;
using LorroFen.Themes;
using LorroFen.ViewModels.MEP.AutoDimension;

namespace LorroFen.Views.MEP.AutoDimension;

public partial class AutoDimensionWindow : Window
{
    public AutoDimensionWindow(AutoDimensionViewModel viewModel)
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
        DataContext = viewModel;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
    }

    /// <summary>
    /// Requires DataContext to still be an AutoDimensionViewModel, or the cast throws.
    /// </summary>
    private void MoreRules_Click(object sender, RoutedEventArgs e)
    {
        ((AutoDimensionViewModel)DataContext).ShowMoreRules = !((AutoDimensionViewModel)DataContext).ShowMoreRules;
    }

    private void TypesButton_Click(object sender, RoutedEventArgs e)
    {
        TypesPopup.IsOpen = !TypesPopup.IsOpen;
    }

    /// <summary>
    /// Closes only the settings popup; the types popup is left as it is.
    /// </summary>
    private void ClosePopup(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        // Under ShowDialog, setting DialogResult also closes the window and returns true to the
        // caller.
        DialogResult = true;
    }
}
