/*
 * Main tray window whose visibility follows the view model's IsWindowVisible flag, not direct
 * calls. Closing only hides it through the view model's command, so one window object serves the
 * whole app run.
 */
using System.ComponentModel;
using System.Windows;
using LorroFen.Tray.ViewModels;

namespace LorroFen.Tray.Views;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow(TrayViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TrayViewModel.IsWindowVisible))
            {
                if (viewModel.IsWindowVisible)
                {
                    Show();
                    Activate();
                    // Restores the window if it had been minimized before it was hidden.
                    WindowState = WindowState.Normal;
                }
                else
                {
                    Hide();
                }
            }
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        ((TrayViewModel)DataContext).HideWindowCommand.Execute(null);
    }
}
