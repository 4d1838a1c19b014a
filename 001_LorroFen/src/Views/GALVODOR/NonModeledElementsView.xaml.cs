/*
 * Window that shows the given view model through data binding; unlike the other dialogs here, it
 * does not apply LorrofenTheme.
 */
using System.Windows;
using LorroFen.ViewModels.GALVODOR;

namespace LorroFen.Views.GALVODOR
{
    public partial class NonModeledElementsView : Window
    {
        public NonModeledElementsView(NonModeledElementsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
