using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorroFen.Themes;
using LorroFen.ViewModels.BIM.Levels;
using LorroFen.Services.Common.Logging;
using Microsoft.Extensions.Logging;

namespace LorroFen.Views.BIM
{
    /// <summary>
    /// Окно «Уровни»: вкладки создания и копирования. Отмечать «Этаж»/«Закреплён»
    /// можно у нескольких строк разом, выделив их и щёлкнув галочку одной из них;
    /// колонки прячутся через контекстное меню заголовка; Delete убирает строки
    /// с вкладки создания.
    /// </summary>
    public partial class LevelsView : Window
    {
        /// <summary>
        /// Rows selected before the mouse click; null until the first press on a grid. Multi-row
        /// checkbox edits read this instead of the live selection.
        /// </summary>
        private List<object>? _selectionSnapshot;

        public LevelsView()
        {
            // The theme is applied before InitializeComponent so the XAML resolves its styles
            // against it.
            LorrofenTheme.Apply(this);
            InitializeComponent();
            Closing += OnClosing;
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
            // The dispatcher outlives the window, so the handler is detached on close; otherwise a
            // closed window would keep receiving and swallowing exceptions.
            Closed += (_, _) => Dispatcher.UnhandledException
                -= OnDispatcherUnhandledException;
        }

        // Запрет закрывать окно во время выполнения.
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (DataContext is LevelsViewModel viewModel && viewModel.IsBusy)
            {
                e.Cancel = true;
            }
        }

        // Исключения, в стеке которых нет нашего кода (сбои внутри WPF),
        // подавляются и пишутся в журнал, чтобы не ронять окно и весь процесс.
        private void OnDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // A null stack trace counts as our code and is left unhandled, as is anything whose
            // trace mentions the LorroFen namespace.
            if (e.Exception.StackTrace?.Contains("LorroFen.") ?? true)
            {
                return;
            }

            e.Handled = true;
            Log.For<LevelsView>().LogError(
                e.Exception,
                "Сбой отрисовки WPF в окне «Создать уровни» подавлен — окно продолжает работу");
        }

        // --- Заголовки колонок: контекстное меню «Колонки ▾» -------------------

        private void CreateGrid_Loaded(object sender, RoutedEventArgs e)
        {
            AttachColumnChooser(sender);
        }

        private void CopyGrid_Loaded(object sender, RoutedEventArgs e)
        {
            AttachColumnChooser(sender);
        }

        private static void AttachColumnChooser(object sender)
        {
            if (sender is not DataGrid grid)
            {
                return;
            }

            // A grid whose DataContext is not a tab view model still gets the chooser, only
            // without stored columns or saving.
            LevelsTabViewModelBase? viewModel = grid.DataContext as LevelsTabViewModelBase;
            if (viewModel == null)
            {
                DataGridColumnChooser.Attach(grid, null, null);
                return;
            }

            // Одна вкладка — один ключ в хранилище.
            DataGridColumnChooser.Attach(
                grid,
                viewModel.GetHiddenColumns(viewModel.ColumnsKey),
                hidden => viewModel.SaveHiddenColumns(viewModel.ColumnsKey, hidden));
        }

        // --- Delete: убрать строки с вкладки (модель — источник истины) ---------

        private void CreateGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete || e.OriginalSource is TextBox)
            {
                return;
            }

            if (sender is not DataGrid grid || grid.DataContext is not LevelsCreateTabViewModel viewModel)
            {
                return;
            }

            // Rows are copied to a list now, because the selection is cleared before the deferred
            // removal runs.
            List<LevelRowViewModel> rows = grid.SelectedItems
                .OfType<LevelRowViewModel>()
                .ToList();

            if (rows.Count == 0)
            {
                return;
            }

            // Сначала снимается выделение, сами строки убираются отложенно,
            // после обработки нажатия.
            grid.UnselectAll();
            // Background priority lets the key press and the deselection finish before the
            // collection changes under the grid.
            grid.Dispatcher.BeginInvoke(
                new Action(() => viewModel.RemoveRows(rows)),
                DispatcherPriority.Background);
            // Marked handled so the DataGrid does not run its own Delete on the same rows.
            e.Handled = true;
        }

        // --- Высоты: обновление текста и повторная проверка --------------------

        private void Elevation_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox
                || textBox.DataContext is not LevelRowViewModel row)
            {
                return;
            }

            // On leaving the box the text is rewritten from the stored value, then the whole tab
            // is checked again, since one height can affect other rows.
            row.RefreshElevationText();
            RevalidateOwner(textBox);
        }

        private void Existing_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox comboBox)
            {
                return;
            }

            RevalidateOwner(comboBox);
        }

        private static void RevalidateOwner(DependencyObject cellControl)
        {
            // Walks up to the grid because the cell control's DataContext is the row, not the tab.
            if (FindParent<DataGrid>(cellControl)?.DataContext is LevelsTabViewModelBase viewModel)
            {
                viewModel.Revalidate();
            }
        }

        // --- Закреплён / Этаж: множественный выбор под переключателем ----------

        // Снимок выделения ДО того, как клик по чекбоксу сменит его.
        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview fires before the click changes selection; without it a click on one row's
            // checkbox would collapse a multi-row selection to that row.
            _selectionSnapshot = (sender as DataGrid)?.SelectedItems
                .Cast<object>()
                .ToList();
        }

        private void PinCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ApplyToSelection(sender, (row, value) => row.IsPinned = value);
        }

        private void StoryCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ApplyToSelection(sender, (row, value) => row.IsBuildingStory = value);
        }

        private void ApplyToSelection(object sender, Action<LevelRowViewModel, bool> apply)
        {
            if (sender is not CheckBox checkBox
                || checkBox.DataContext is not LevelRowViewModel clicked)
            {
                return;
            }

            // A null (indeterminate) state counts as unchecked.
            bool value = checkBox.IsChecked == true;

            // Fans out only when more than one row was selected and the clicked row was among
            // them; otherwise only the clicked row's own binding changes.
            if (_selectionSnapshot is { Count: > 1 } selection
                && selection.Contains(clicked))
            {
                foreach (LevelRowViewModel row in selection.OfType<LevelRowViewModel>())
                {
                    apply(row, value);
                }
            }
        }

        /// <summary>
        /// Returns null when no ancestor of type T exists, including when the element itself is a
        /// T, since the search starts at its parent.
        /// </summary>
        private static T? FindParent<T>(DependencyObject element) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(element);
            while (parent != null && parent is not T)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as T;
        }
    }
}
