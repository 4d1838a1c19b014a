using System.Windows;

using LorroFen.ViewModels.GALVODOR.Grouping;

namespace LorroFen.Views.GALVODOR.Grouping;

/// <summary>
/// Окно «Группировка: ...» — отчёт об обработке
/// </summary>
public partial class ProcessingResultsWindow : Window {
    #region Конструктор

    /// <summary>
    /// Displays the report passed in. The window builds no data of its own.
    /// </summary>
    public ProcessingResultsWindow(ProcessingResultsViewModel viewModel) {
        Themes.LorrofenTheme.Apply(this);
        InitializeComponent();
        DataContext = viewModel;
    }

    #endregion

    #region Обработчики событий

    /// <summary>
    /// Обработчик вызова команды «ЗАКРЫТЬ»
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) {
        // A plain close. The report window holds no state that needs to be saved.
        Close();
    }

    #endregion
}
