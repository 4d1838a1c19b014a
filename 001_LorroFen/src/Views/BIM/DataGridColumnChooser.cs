using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LorroFen.Views.BIM
{
    /// <summary>
    /// Убирает столбцы из DataGrid по ПКМ по заголовку. Столбцы с пустым заголовком
    /// (служебные чекбоксы) в меню не попадают.
    /// </summary>
    public static class DataGridColumnChooser
    {
        /// <summary>
        /// <paramref name="hidden"/> и <paramref name="save"/> передают (и запоминают) скрытые
        /// столбцы.
        /// </summary>
        public static void Attach(DataGrid grid,
                                  IReadOnlyList<string> hidden = null,
                                  Action<IReadOnlyList<string>> save = null)
        {
            // A null grid is ignored rather than thrown on.
            if (grid == null)
                return;

            // Saved visibility is applied before the menu is attached, so the first view already
            // reflects it.
            ApplyHidden(grid, hidden);

            var menu = new ContextMenu();
            // The menu is rebuilt on each opening, so checkmarks follow the current visibility and
            // any columns added later.
            menu.Opened += (_, _) => Rebuild(menu, grid, save);

            // Стили заголовков статичны, ContextMenu нельзя перезаписать существующее свойство,
            // поэтому создаём новый стиль на основе текущего.
            var style = new Style(typeof(DataGridColumnHeader), grid.ColumnHeaderStyle);
            style.Setters.Add(new Setter(FrameworkElement.ContextMenuProperty, menu));

            grid.ColumnHeaderStyle = style;
        }

        /// <remarks>
        /// Если скрытыми оказались все столбцы, первый возвращается на экран,
        /// чтобы таблица не «пропала» целиком.
        /// </remarks>
        static void ApplyHidden(DataGrid grid, IReadOnlyList<string> hidden)
        {
            if (hidden == null)
                return;

            // Titles are matched ignoring case; columns whose title is not in the list are made
            // visible.
            var titles = new HashSet<string>(hidden, StringComparer.OrdinalIgnoreCase);

            foreach (var column in grid.Columns.Where(CanHide))
                column.Visibility = titles.Contains(ColumnTitle(column)) ? Visibility.Collapsed : Visibility.Visible;

            // This checks every column, including untitled ones.
            if (grid.Columns.All(c => c.Visibility != Visibility.Visible))
                grid.Columns[0].Visibility = Visibility.Visible;
        }

        static void Rebuild(ContextMenu menu, DataGrid grid, Action<IReadOnlyList<string>> save)
        {
            menu.Items.Clear();

            menu.Items.Add(new MenuItem { Header = "Показывать столбцы", IsEnabled = false });
            menu.Items.Add(new Separator());

            foreach (var column in grid.Columns.Where(CanHide))
            {
                var visible = column.Visibility == Visibility.Visible;
                var item = new MenuItem
                {
                    Header = ColumnTitle(column),
                    IsCheckable = true,
                    IsChecked = visible,
                    IsEnabled = !visible || grid.Columns.Count(c => c.Visibility == Visibility.Visible) > 1
                };

                var target = column;
                item.Click += (_, _) =>
                {
                    target.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                    // The full list of hidden titles is saved after each toggle, not just the
                    // changed column.
                    save?.Invoke(HiddenTitles(grid));
                };

                menu.Items.Add(item);
            }
        }

        static IReadOnlyList<string> HiddenTitles(DataGrid grid)
        {
            // Untitled columns are never saved as hidden.
            return grid.Columns.Where(c => CanHide(c) && c.Visibility != Visibility.Visible)
                               .Select(ColumnTitle)
                               .ToList();
        }

        // Непустой заголовок отличает полезный столбец от служебного чекбокса выбора.
        static bool CanHide(DataGridColumn column)
        {
            return !string.IsNullOrWhiteSpace(column.Header?.ToString());
        }

        static string ColumnTitle(DataGridColumn column)
        {
            return column.Header?.ToString() ?? string.Empty;
        }
    }
}
