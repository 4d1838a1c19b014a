using System.Windows;
using LorroFen.Themes;
using LorroFen.ViewModels.MEP;

namespace LorroFen.Views.MEP;

/// <summary>
/// Окно «Имя системы»: ShowDialog возвращает true по «Записать» и «Очистить»; режим — в
/// <see cref="SetSystemNameViewModel.IsClearMode"/>.
/// </summary>
public partial class SetSystemNameView : Window
{
    private readonly SetSystemNameViewModel _vm;

    public SetSystemNameView(SetSystemNameViewModel viewModel)
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
    }

    private void Write_Click(object sender, RoutedEventArgs e)
    {
        _vm.IsClearMode = false;
        DialogResult = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _vm.IsClearMode = true;
        DialogResult = true;
    }
}
