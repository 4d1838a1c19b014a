using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Services.GALVODOR.Grouping;
using LorroFen.ViewModels.GALVODOR.Grouping;
using LorroFen.Views.Common;

namespace LorroFen.Views.GALVODOR.Grouping;

/// <summary>
/// Окно «Группировка»
/// </summary>
public partial class GroupingSettingsWindow : Window {
    #region Поля

    /// <summary>
    /// Settings and run state live in the view model. Closing is refused while IsRunning is true.
    /// </summary>
    private readonly GroupingSettingsViewModel _vm;
    private readonly Document _doc;
    private readonly UIApplication _app;

    #endregion

    #region Конструктор

    public GroupingSettingsWindow(GroupingSettingsViewModel viewModel, Document doc, UIApplication app) {
        // The theme is applied before InitializeComponent so that XAML resources resolve against
        // it.
        Themes.LorrofenTheme.Apply(this);
        InitializeComponent();

        _vm = viewModel;
        _doc = doc;
        _app = app;

        DataContext = _vm;

        // Запрет закрытия во время обработки
        Closing += (_, e) =>
            e.Cancel = _vm.IsRunning;
    }

    #endregion

    #region Обработчики событий

    /// <summary>
    /// Обработчик вызова команды «ЗАПИСАТЬ В ПАРАМЕТР»
    /// </summary>
    private void RunButton_Click(object sender, RoutedEventArgs e) {
        Run(preview: false);
    }

    /// <summary>
    /// Обработчик вызова команды «ПРОВЕРИТЬ»
    /// </summary>
    private void PreviewButton_Click(object sender, RoutedEventArgs e) {
        Run(preview: true);
    }

    /// <summary>
    /// Обработчик вызова команды «ЗАКРЫТЬ»
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) {
        Close();
    }

    /// <summary>
    /// Выполняет группирование (или предпросмотр) и открывает окно с отчётом
    /// </summary>
    private void Run(bool preview) {
        // Guards against a second click arriving while progress callbacks pump the dispatcher.
        if (_vm.IsRunning) {
            return;
        }

        // Writing settings back is requested only for a real run (argument true), not for a check.
        GroupingRulesConfig config = _vm.ApplyToConfig(!preview);
        // An empty or whitespace parameter name stops both modes before any model access.
        if (string.IsNullOrWhiteSpace(config.TargetParameterName)) {
            MessageDialog.Warning(
                "Группировка",
                "Не задан параметр группирования",
                "Укажите его в «Настройка» → «Параметры спецификации».");
            return;
        }

        _vm.IsRunning = true;
        try {
            // Runs synchronously on the UI thread. The callback is the only point where the
            // interface can update.
            var results = GroupingRunner.Run(
                _doc,
                config,
                preview,
                (stage, done, total) => {
                    _vm.ReportProgress(stage, done, total);
                    // Даём диспетчеру перерисовать интерфейс
                    Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => { }));
                });

            _vm.ProgressText = preview
                ? $"Проверено элементов: {results.Count:N0}. Модель не менялась."
                : $"Обработано элементов: {results.Count:N0}.";

            var resultsViewModel = new ProcessingResultsViewModel(
                results,
                _app,
                preview ? "[LorroFen] — Группировка: проверка" : "[LorroFen] — Группировка: результат");

            // The report is modeless and owned by this window, so it stays on top and closes with
            // it.
            var resultsWindow = new ProcessingResultsWindow(resultsViewModel) { Owner = this };
            resultsWindow.Show();
        } catch (Exception ex) {
            // Clears any partial progress text so that a failed run leaves no misleading count.
            _vm.ProgressText = string.Empty;
            MessageDialog.Error(
                "Группировка",
                preview ? "Проверка не выполнена" : "Группирование не записано",
                ex.Message);
        } finally {
            // Reset in finally so a failure still re-enables the buttons and closing the window.
            _vm.IsRunning = false;
        }
    }

    /// <summary>
    /// Обработчик изменения активной вкладки. Синхронизирует список
    /// параметров сортировки
    /// </summary>
    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // SelectionChanged всплывает из списков внутри вкладок, поэтому
        // реагировать только на событие самого TabControl
        if (e.Source is not TabControl) {
            return;
        }

        if (DataContext is GroupingSettingsViewModel vm) {
            vm.SyncSortItems();
        }
    }

    /// <summary>
    /// Начальная точка перетаскивания строки.
    /// </summary>
    private System.Windows.Point _dragStartPoint;

    /// <summary>
    /// Захватывает точку мыши для проверки порогового расстояния начала перетаскивания.
    /// </summary>
    private void SortDataGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        // Position relative to the window. MouseMove compares against this same reference.
        _dragStartPoint = e.GetPosition(null);
    }

    /// <summary>Признак выполняющегося перетаскивания.</summary>
    private bool _isDragging;

    /// <summary>
    /// Запускает перетаскивание выбранной строки таблицы. Порог расстояния нужен,
    /// чтобы одиночный щелчок по-прежнему выбирал строку, а не начинал перетаскивание.
    /// </summary>
    private void SortDataGrid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
        // DoDragDrop blocks until the drop ends, and _isDragging stops a nested drag from starting
        // during it.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _isDragging) {
            return;
        }

        System.Windows.Point cur = e.GetPosition(null);
        // The drag starts only once the pointer passes the system threshold on either axis.
        if (Math.Abs(cur.X - _dragStartPoint.X) <= System.Windows.SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(cur.Y - _dragStartPoint.Y) <= System.Windows.SystemParameters.MinimumVerticalDragDistance) {
            return;
        }

        if (sender is not System.Windows.Controls.DataGrid dataGrid) {
            return;
        }

        if (dataGrid.SelectedItem is not Models.GALVODOR.Grouping.SortItem item) {
            return;
        }

        _isDragging = true;
        System.Windows.DragDrop.DoDragDrop(dataGrid, item, System.Windows.DragDropEffects.Move);
        _isDragging = false;
    }

    /// <summary>
    /// Смена порядка элементов SortItems перетаскиванием между строками.
    /// Перетаскиваемый элемент вставляется на место целевой строки,
    /// после чего номера порядка пересчитываются.
    /// </summary>
    private void SortDataGrid_Drop(object sender, System.Windows.DragEventArgs e) {
        if (sender is not System.Windows.Controls.DataGrid) {
            return;
        }

        if (e.Data.GetData(typeof(Models.GALVODOR.Grouping.SortItem)) is not Models.GALVODOR.Grouping.SortItem draggedItem) {
            return;
        }

        Models.GALVODOR.Grouping.SortItem? targetItem = GetTargetRow(e.OriginalSource as DependencyObject);
        if (targetItem is null || ReferenceEquals(targetItem, draggedItem)) {
            return;
        }

        if (DataContext is not GroupingSettingsViewModel vm) {
            return;
        }

        // Insert happens before remove, so the index to remove depends on the direction of the
        // move.
        int fromIndex = vm.SortItems.IndexOf(draggedItem);
        int toIndex = vm.SortItems.IndexOf(targetItem);
        // Moving down: insert after the target, then remove the original, whose index is
        // unchanged. Example: A,B,C,D, with A dropped on C: insert at 3 gives A,B,C,A,D; remove 0
        // gives B,C,A,D.
        if (fromIndex < toIndex) {
            vm.SortItems.Insert(toIndex + 1, draggedItem);
            vm.SortItems.RemoveAt(fromIndex);
        } else {
            // Moving up: the insert shifts the original one place right. Example: D dropped on B:
            // insert at 1 gives A,D,B,C,D; remove 4 gives A,D,B,C.
            int oldIndex = fromIndex + 1;
            bool canRemove = vm.SortItems.Count + 1 > oldIndex;
            if (canRemove) {
                vm.SortItems.Insert(toIndex, draggedItem);
                vm.SortItems.RemoveAt(oldIndex);
            }
        }

        // Order numbers are renumbered from the new list positions after every move.
        vm.UpdateOrderNumbers();
    }

    /// <summary>
    /// Поиск строки DataGrid, лежащей под курсором, для определения цели перетаскивания.
    /// </summary>
    private Models.GALVODOR.Grouping.SortItem? GetTargetRow(DependencyObject? target) {
        // Walks up from the hit element, such as a text cell, to its row. Outside any row it
        // returns null, and the drop is ignored.
        while (target is not null) {
            if (target is System.Windows.Controls.DataGridRow row) {
                return row.Item as Models.GALVODOR.Grouping.SortItem;
            }

            target = System.Windows.Media.VisualTreeHelper.GetParent(target);
        }

        return null;
    }

    #endregion
}
