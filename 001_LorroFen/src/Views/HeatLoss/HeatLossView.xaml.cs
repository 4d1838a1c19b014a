using hLoss = LorroFen.Models.HeatLoss;
using LorroFen.ViewModels.HeatLoss;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorroFen.Views.HeatLoss;

/// <summary>
/// Логика взаимодействия для HeatLossView.xaml
/// </summary>
public partial class HeatLossView : Window {
    /// <summary>
    /// This window does not apply the theme.
    /// </summary>
    public HeatLossView(HeatLossViewModel viewModel) {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Обработчик события кнопки CheckBox для включения помещения в расчет.
    /// </summary>
    private void CheckBox_Click(object sender, RoutedEventArgs e) {
        // A checkbox click in a row propagates to the whole selection, but only if that row is
        // part of the selection.
        CheckBox? checkBox = sender as CheckBox;
        if (checkBox is null) {
            return;
        }

        hLoss.R0Item? clickedItem = checkBox.DataContext as hLoss.R0Item;
        if (clickedItem is null) {
            return;
        }

        // Определение нового состояния
        bool isChecked = checkBox.IsChecked == true;

        // Установить состояние для всех выделенных объектов
        DataGrid? dataGrid = GetParentOfType<DataGrid>(checkBox);
        // If the clicked row is not selected, only its own bound value changes.
        if (dataGrid is not null && dataGrid.SelectedItems.Contains(clickedItem)) {
            foreach (hLoss.R0Item selectedItem in dataGrid.SelectedItems) {
                selectedItem.IsIncluded = isChecked;
            }
        }
    }

    /// <summary>
    /// Обработчик события редактирования ячейки для синхронизации значения R0
    /// у всех выделенных строк.
    /// </summary>
    private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
        // Обрабатывать только столбец R0
        if (e.EditAction != DataGridEditAction.Commit || 
            e.Column.Header.ToString() != "R0, м2·°C/Вт") {
            return;
        }

        // Получить редактируемый TextBox
        if (e.EditingElement is not TextBox textBox) {
            return;
        }

        // Получить редактируемый объект
        object editedItemObj = e.Row.Item;
        hLoss.R0Item? editedItem = editedItemObj as hLoss.R0Item;
        if (editedItem is null) {
            return;
        }

        // Преобразовать значение в double
        if (!double.TryParse(textBox.Text, out double newValue)) {
            return;
        }

        // Установить новое значение для всех выделенных
        DataGrid? dataGrid = sender as DataGrid;
        if (dataGrid is not null && dataGrid.SelectedItems.Contains(editedItem)) {
            // Установить новое значение через Dispatcher для избежания рекурсии
            Dispatcher.BeginInvoke(new Action(() => {
                foreach (hLoss.R0Item selectedItem in dataGrid.SelectedItems) {
                    if (selectedItem != editedItem) {
                        selectedItem.R0Value = newValue;
                    }
                }
            }));
        }
    }

    /// <summary>
    /// Вспомогательный метод для поиска родительского объекта указанного типа.
    /// </summary>
    /// <typeparam name="T">Тип искомого родительского объекта</typeparam>
    /// <param name="current">Текущий объект</param>
    /// <returns>Найденный родительский объект или null</returns>
    private T? GetParentOfType<T>(DependencyObject current) where T : DependencyObject {
        // Returns the element itself if it is already a T. Returns null at the top of the visual
        // tree.
        while (current is not null && current is not T) {
            current = VisualTreeHelper.GetParent(current);
        }
        return current as T;
    }
}
