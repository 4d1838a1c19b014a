/*
 * Annotation report window that applies the shared theme, loads its markup and closes itself when
 * its close button is clicked.
 */
using System.Windows;

namespace LorroFen.Views.GALVODOR.AutoTag;

/// <summary>
/// Окно отчёта аннотирования.
/// </summary>
public partial class AutoTagReportWindow : Window {
    public AutoTagReportWindow() {
        Themes.LorrofenTheme.Apply(this);
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) {
        Close();
    }
}
