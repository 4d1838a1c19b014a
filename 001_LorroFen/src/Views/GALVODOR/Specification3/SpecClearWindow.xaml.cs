using System.Windows;
using LorroFen.ViewModels.GALVODOR.Specification3;

namespace LorroFen.Views.GALVODOR.Specification3;

/// <summary>Диалог области и категорий для «Очистить».</summary>
public partial class SpecClearWindow : Window
{
    public SpecClearWindow(SpecClearViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Closes the dialog with a true result; only valid when ShowDialog opened it.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
