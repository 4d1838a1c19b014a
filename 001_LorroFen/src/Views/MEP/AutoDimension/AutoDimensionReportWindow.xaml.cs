/*
 * Code-behind for a themed report window whose only behavior is closing itself from its close
 * button.
 */
using System.Windows;
using LorroFen.Themes;

namespace LorroFen.Views.MEP.AutoDimension;

public partial class AutoDimensionReportWindow : Window
{
    public AutoDimensionReportWindow()
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
