/*
 * VPN manager window, bound to the view model its caller passes in.
 */
using System.Windows;
using LorroFen.Tray.ViewModels;

namespace LorroFen.Tray.Views;

public partial class VpnManagerWindow : System.Windows.Window
{
    public VpnManagerWindow(VpnManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
