/*
 * Modal prompt that asks what to do with files that already exist; each button records an
 * ExistingFilesAction for the caller to read and then closes the dialog.
 */
using LorroFen.Models.Common.ExportSheets;
using LorroFen.Themes;
using System.Windows;

namespace LorroFen.Views.Common
{
    public partial class OverwritePromptView : Window
    {
        /// <summary>
        /// Defaults to Cancel, so closing the window without pressing any button reads the same as
        /// the Cancel button.
        /// </summary>
        public ExistingFilesAction Action { get; private set; } = ExistingFilesAction.Cancel;

        public OverwritePromptView()
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            Action = ExistingFilesAction.Skip;
            DialogResult = true;
        }

        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            Action = ExistingFilesAction.Replace;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Action = ExistingFilesAction.Cancel;
            DialogResult = false;
        }
    }
}
