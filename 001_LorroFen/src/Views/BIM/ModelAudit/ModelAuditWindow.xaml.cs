/*
 * Hosts the model audit screen: the window takes its view model as data context and registers
 * itself as that model's Owner. It toggles two dropdown popups from their buttons and shuts each
 * popup when one of its menu items is clicked. Closing can be vetoed by the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;
using LorroFen.ViewModels.BIM.ModelAudit;
using LorroFen.Themes;

namespace LorroFen.Views.BIM.ModelAudit
{
    public partial class ModelAuditWindow : Window
    {
        public ModelAuditWindow(ModelAuditViewModel viewModel)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = viewModel;
            viewModel.Owner = this;
        }

        private void ProfileButton_Click(object sender, RoutedEventArgs e) => ProfilePopup.IsOpen = !ProfilePopup.IsOpen;

        private void ProfileMenu_Click(object sender, RoutedEventArgs e) => ProfilePopup.IsOpen = false;

        private void StandardsButton_Click(object sender, RoutedEventArgs e) => StandardsPopup.IsOpen = !StandardsPopup.IsOpen;

        private void StandardsMenu_Click(object sender, RoutedEventArgs e) => StandardsPopup.IsOpen = false;

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(CancelEventArgs e)
        {
            var vm = DataContext as ModelAuditViewModel;
            // If the data context is not an audit view model, the close goes ahead unchecked.
            if (vm != null && !vm.CanClose()) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
