using System.Windows;
using LorroFen.ViewModels.Common;

namespace LorroFen.Views.Common;

/// <summary>
/// Окно результата экспорта.
/// </summary>
public partial class ExportResultView : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExportResultView"/> class.
    /// </summary>
    public ExportResultView()
    {
        Themes.LorrofenTheme.Apply(this);
        InitializeComponent();
    }

    /// <summary>
    /// Обработка нажатия кнопки OK.
    /// Закрытие окна.
    /// </summary>
    /// <param name="sender">Отправитель события.</param>
    /// <param name="e">Аргументы события.</param>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Копирует текст результата в буфер обмена.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copying requires an ExportResultViewModel as DataContext. Clipboard failures, such as
        // the clipboard being locked by another process, are ignored silently.
        if (DataContext is not ExportResultViewModel vm) return;
        try { System.Windows.Clipboard.SetText(vm.AsText); } catch { }
    }

    /// <summary>
    /// Открывает папку с результатом экспорта в Проводнике Windows.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportResultViewModel vm) return;
        // Shell execute opens the folder path in Explorer. Any failure, such as a missing folder,
        // is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = vm.Folder, UseShellExecute = true }); } catch { }
    }
}
