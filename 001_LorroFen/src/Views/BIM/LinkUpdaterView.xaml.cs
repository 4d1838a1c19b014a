/*
 * Code-behind for the link update window that routes grid, text box and combo box events to the
 * tab view models, which hold the row state. Delete and the row context menu both go through
 * RemovePending, which copies the pending rows and removes them later on the dispatcher. A preview
 * mouse press on the grid stores the current selection in _selectionSnapshot, and the pin checkbox
 * click that follows reads it to apply one value to several rows. Unhandled dispatcher exceptions
 * that come from outside LorroFen code are logged and marked handled.
 */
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
using LorroFen.ViewModels.BIM;
using LorroFen.Services.Common.Logging;
using Microsoft.Extensions.Logging;
using WinControls = System.Windows.Controls;

namespace LorroFen.Views.BIM
{
    /// <summary>
    /// Окно «Обновить/добавить связи». Отмечать «Закреплён» можно у нескольких
    /// строк разом, выделив их и щёлкнув галочку одной из них; колонки прячутся
    /// через контекстное меню заголовка; Delete убирает строки, помеченные на
    /// добавление.
    /// </summary>
    public partial class LinkUpdaterView : Window
    {
        public LinkUpdaterView()
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            Closing += OnClosing;
            // An event subscription holds a reference to this window, so the handler is removed on
            // Closed to keep the thread's dispatcher from holding a closed window.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
            Closed += (_, _) => Dispatcher.UnhandledException
                -= OnDispatcherUnhandledException;
        }

        // Запрет закрывать окно во время выполнения.
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled only while the view model reports IsBusy. Any other DataContext
            // lets the window close.
            if (DataContext is LinkUpdaterViewModel viewModel && viewModel.IsBusy)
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
            // A null stack trace gives null, and ?? turns it into true, so it is left unhandled,
            // like any trace containing "LorroFen.". Only traces without that text are marked
            // handled.
            if (e.Exception.StackTrace?.Contains("LorroFen.") ?? true)
            {
                return;
            }

            e.Handled = true;
            Log.For<LinkUpdaterView>().LogError(
                e.Exception,
                "Сбой отрисовки WPF в окне «Обновить/добавить связи» подавлен — окно продолжает работу");
        }

        // --- Заголовки колонок: контекстное меню «Колонки ▾» -------------------

        private void LinksGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DataGrid grid)
            {
                return;
            }

            // With no tab view model the chooser gets null for both the hidden list and the save
            // callback, and no row menu is attached.
            LinkUpdaterTabViewModelBase? viewModel = grid.DataContext as LinkUpdaterTabViewModelBase;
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

            AttachRowMenu(grid, viewModel);
        }

        // «Убрать из добавляемых» дублирует Delete; диагностика координат —
        // по выделенным строкам.
        private static void AttachRowMenu(DataGrid grid, LinkUpdaterTabViewModelBase viewModel)
        {
            MenuItem remove = new()
            {
                Header = "Убрать из добавляемых (Delete)"
            };
            // Goes through the same path as the Delete key, so removal is also deferred.
            remove.Click += (_, _) => RemovePending(grid, viewModel);

            MenuItem dump = new()
            {
                Header = "Записать диагностику координат в журнал",
                ToolTip = "Площадки связанных документов, активные площадки "
                    + "и трансформации выбранных связей (или всех, если ничего "
                    + "не выделено)"
            };
            // Passes only the selected rows of the row type. The list is empty when nothing is
            // selected.
            dump.Click += (_, _) => viewModel.DumpCoordinates(
                grid.SelectedItems.OfType<LinkUpdaterRowViewModel>().ToList());

            WinControls.ContextMenu menu = new();
            menu.Items.Add(remove);
            menu.Items.Add(new Separator());
            menu.Items.Add(dump);
            // Recomputed each time the menu opens: "remove" is enabled only if at least one
            // selected row has IsPendingAdd.
            menu.Opened += (_, _) => remove.IsEnabled = grid.SelectedItems
                .OfType<LinkUpdaterRowViewModel>()
                .Any(row => row.IsPendingAdd);
            grid.ContextMenu = menu;
        }

        private void LinksGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
            {
                return;
            }

            if (sender is not DataGrid grid
                || grid.DataContext is not LinkUpdaterTabViewModelBase viewModel)
            {
                return;
            }

            // Delete is marked handled only if something was scheduled for removal. Otherwise the
            // key goes on to the grid's own handling.
            if (RemovePending(grid, viewModel) > 0)
            {
                e.Handled = true;
            }
        }

        private static int RemovePending(DataGrid grid, LinkUpdaterTabViewModelBase viewModel)
        {
            // ToList copies the rows before UnselectAll clears SelectedItems. For example, 3
            // selected rows with 1 pending yields a list of 1.
            List<LinkUpdaterRowViewModel> rows = grid.SelectedItems
                .OfType<LinkUpdaterRowViewModel>()
                .Where(row => row.IsPendingAdd)
                .ToList();

            if (rows.Count == 0)
            {
                return 0;
            }

            // Сначала снимается выделение, сами строки убираются отложенно.
            grid.UnselectAll();
            // Background priority runs the removal after the current input has been processed.
            grid.Dispatcher.BeginInvoke(
                new Action(() => viewModel.RemovePendingRows(rows)),
                DispatcherPriority.Background);
            // The count is of rows scheduled for removal, not of rows confirmed as removed.
            return rows.Count;
        }

        // --- Путь к папке на сервере --------------------------------------------

        private void ServerFolder_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyServerFolder(sender);
        }

        private void ServerFolder_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            ApplyServerFolder(sender);
            // Marking Return handled stops it from going on to other handlers.
            e.Handled = true;
        }

        private static void ApplyServerFolder(object sender)
        {
            // Runs the command only when the element belongs to the server tab view model.
            // Anything else is ignored.
            if (sender is FrameworkElement element
                && element.DataContext is LinkUpdaterServerTabViewModel vm)
            {
                vm.ApplyManualPathCommand.Execute(null);
            }
        }

        // --- Закреплён: множественный выбор под галочкой ------------------------

        // Снимок выделения ДО того, как клик по чекбоксу сменит его.
        private void LinksGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs on every left press, before a checkbox click changes the selection. It is null
            // when the sender is not a DataGrid.
            _selectionSnapshot = (sender as DataGrid)?.SelectedItems
                .Cast<object>()
                .ToList();
        }

        private void PinCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox
                || checkBox.DataContext is not LinkUpdaterRowViewModel clicked)
            {
                return;
            }

            // A null (indeterminate) IsChecked counts as false.
            bool value = checkBox.IsChecked == true;

            // Applies the value to the whole snapshot only if it held more than one row and
            // includes the clicked row. For example, 3 selected rows and a click on one of them
            // sets all 3 to its new value. Otherwise no other row is changed.
            if (_selectionSnapshot is { Count: > 1 } selection
                && selection.Contains(clicked))
            {
                foreach (LinkUpdaterRowViewModel row in selection.OfType<LinkUpdaterRowViewModel>())
                {
                    row.IsPinned = value;
                }
            }
        }

        /// <summary>
        /// Shared by the preview press handler and the pin click handler. It keeps the last press's
        /// selection until the next press.
        /// </summary>
        private List<object>? _selectionSnapshot;

        // --- «Показать все» в списке найденного ---------------------------------

        // Пункт «Показать все»: подставить полный список вместо результата
        // поиска и снова открыть выпадающий список — отложенно, после
        // завершения смены выбора.
        private void FoundCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo
                || combo.SelectedItem is not FoundOption option
                || !option.IsShowAll)
            {
                return;
            }

            if (combo.DataContext is not LinkUpdaterRowViewModel row)
            {
                return;
            }

            if (FindParent<DataGrid>(combo)?.DataContext is not LinkUpdaterTabViewModelBase viewModel)
            {
                return;
            }

            // The option selected before "show all", or null when nothing was selected before.
            FoundOption? prior = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as FoundOption : null;

            // Deferred so the current selection change finishes before the list is replaced and
            // the drop-down is reopened.
            combo.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    viewModel.ShowAllForRow(row, prior);
                    combo.IsDropDownOpen = true;
                }),
                DispatcherPriority.Background);
        }

        private static T? FindParent<T>(DependencyObject element) where T : DependencyObject
        {
            // Starts from the parent, so the element itself is never returned. The result is null
            // if no ancestor of type T exists.
            DependencyObject? parent = VisualTreeHelper.GetParent(element);
            while (parent != null && parent is not T)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as T;
        }
    }
}
