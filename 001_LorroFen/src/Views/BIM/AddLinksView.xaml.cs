/*
 * Lets one checkbox click on a row of FilesGrid set the same value on every row that was selected
 * when the mouse went down. The preview mouse-down handler stores a snapshot of the selection. The
 * Select and Pin click handlers each pass a per-row setter to ApplyToSelected, which replays it
 * over that snapshot. On load, the column chooser is attached and, when the DataContext is an
 * AddLinksViewModel, wired to its hidden-column list and save callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorroFen.Themes;
using LorroFen.ViewModels.BIM;

namespace LorroFen.Views.BIM
{
    public partial class AddLinksView : Window
    {
        /// <summary>
        /// Rewritten on every left-button press over the grid and read by the following checkbox
        /// click; null until the first press.
        /// </summary>
        List<object> _selectionSnapshot;

        public AddLinksView()
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
        }

        void FilesGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is not AddLinksViewModel vm)
            {
                DataGridColumnChooser.Attach(FilesGrid);
                return;
            }

            DataGridColumnChooser.Attach(FilesGrid, vm.HiddenColumns,
                                         hidden => vm.SaveHiddenColumns?.Invoke(hidden));
        }

        // Указатель может уже сменить выделение к моменту, когда срабатывает Click,
        // поэтому пакетное применение берём из снимка, сделанного здесь.
        void FilesGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _selectionSnapshot = FilesGrid.SelectedItems.Cast<object>().ToList();
        }

        void SelectCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ApplyToSelected(sender, (row, value) =>
            {
                if (row.CanSelect)
                    row.IsSelected = value;
            });
        }

        void PinCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ApplyToSelected(sender, (row, value) => row.IsPinned = value);
        }

        void ApplyToSelected(object sender, System.Action<AddLinkRowViewModel, bool> apply)
        {
            if (sender is not CheckBox checkBox || checkBox.DataContext is not AddLinkRowViewModel row)
                return;

            var value = checkBox.IsChecked == true;
            var snapshot = _selectionSnapshot;

            // Кликнули по галочке строки вне выделения — действие касается только её.
            if (snapshot == null || snapshot.Count <= 1 || !snapshot.Contains(row))
                return;

            // Example: three rows are selected and the second one's box is ticked, so value is
            // true and the setter runs for all three, the clicked row included; Select leaves rows
            // whose CanSelect is false untouched.
            foreach (var each in snapshot.OfType<AddLinkRowViewModel>())
                apply(each, value);
        }
    }
}
