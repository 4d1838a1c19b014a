using System.Windows;
using System.Windows.Controls;
using LorroFen.Themes;
using LorroFen.ViewModels.MEP;

namespace LorroFen.Views.MEP;

/// <summary>
/// Окно «Вкл/выкл расчёты»: выделение строк таблицы передаётся модели, ОК применяет и закрывает.
/// </summary>
public partial class SystemCalculationView : Window
{
    private readonly SystemCalculationViewModel _vm;

    public SystemCalculationView(SystemCalculationViewModel viewModel)
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
    }

    private void RowsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _vm.SetSelection(RowsGrid.SelectedItems);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A partial failure keeps the window open so the user sees what was not applied.
        if (_vm.ApplyChanges()) Close();
    }
}
