/*
 * Heat balance window that applies the shared theme before loading its markup.
 */
using System.Windows;
using System.Windows.Controls;
using LorroFen.ViewModels.HeatBalance;

namespace LorroFen.Views.HeatBalance;

public partial class HeatBalanceView : Window
{
    public HeatBalanceView()
    {
        Themes.LorrofenTheme.Apply(this);
        InitializeComponent();
    }
}
