using System.Windows;
using LorroFen.ViewModels.GALVODOR.Specification2;

namespace LorroFen.Views.GALVODOR.Specification2
{
    public partial class Specification2Window : Window
    {
        public Specification2Window(Specification2ViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>Confirms the settings; the command then saves and runs them.</summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, and it throws unless ShowDialog opened the
            // window.
            DialogResult = true;
        }
    }
}
