using System.Windows;
using LorroFen.ViewModels.GALVODOR.Specification3;

namespace LorroFen.Views.GALVODOR.Specification3;

/// <summary>Окно «Наименование и количество» (версия 3): одно окно для профилей Mep и Electrical.</summary>
public partial class SpecificationWindow : Window
{
    public SpecificationWindow(SpecificationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        ViewModel = viewModel;
    }

    public SpecificationViewModel ViewModel { get; }
}
