using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using LorroFen.Core.Nonmodelable;
using LorroFen.Services.Common.Logging;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;
using LorroFen.Views.Common;

namespace LorroFen.Views.GALVODOR.Nonmodelable
{
    public partial class NmWindow : Window
    {
        private readonly NmWindowViewModel _vm;

        public NmWindow(NmWindowViewModel viewModel)
        {
            LorroFen.Themes.LorrofenTheme.Apply(this);
            InitializeComponent();
            DataContext = _vm = viewModel;
            _vm.PickImportFile = () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Каталог LorroFen (*.json)|*.json",
                    Title = "Импорт каталога"
                };
                return dialog.ShowDialog(this) == true ? dialog.FileName : null;
            };
            _vm.PickExportFile = () =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Каталог LorroFen (*.json)|*.json",
                    FileName = "Каталог немоделируемых.json",
                    Title = "Экспорт каталога"
                };
                return dialog.ShowDialog(this) == true ? dialog.FileName : null;
            };
            Loaded += (_, _) =>
            {
                if (_vm.MigrationNote != null)
                    MessageDialog.Info("Расчёт немоделируемых", "Каталог перенесён", _vm.MigrationNote);
            };
            Closing += OnClosing;
            // Последняя линия обороны для всего WPF окна: в Revit его UI
            // крутится внутри процесса (аддин вызывает window.ShowDialog(),
            // а не Application.Run), поэтому App.Current.DispatcherUnhandledException
            // его не ловит — иначе необработанное исключение обработчика
            // вываливается в ящик «Возникла непредвиденная проблема». Пусть живёт
            // столько, сколько окно, и снимается в Closed — иначе держал бы модель.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
            Closed += (_, _) => Dispatcher.UnhandledException -= OnDispatcherUnhandledException;
        }

        /// <summary>
        /// Registered in the constructor and removed on Closed, so it only covers this window's
        /// lifetime. Handled is set first, so no exception reaching here ever escapes to Revit.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            // A trace without "LorroFen." frames is treated as an internal WPF rendering failure:
            // logged but not shown. A missing stack trace counts as ours, so the user still gets a
            // dialog.
            var blameUs = e.Exception.StackTrace?.Contains("LorroFen.") ?? true;
            Log.For<NmWindow>().LogError(e.Exception, blameUs
                ? "Ошибка в окне «Расчёт немоделируемых»"
                : "Сбой отрисовки WPF в окне «Расчёт немоделируемых» подавлен");
            if (blameUs)
                MessageDialog.Error("Расчёт немоделируемых", "Ошибка в окне команды", e.Exception.Message, e.Exception.ToString());
        }

        private void Calculate_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the second tab ("Systems") before calculating, so the results are
            // visible when the command runs.
            Tabs.SelectedIndex = 1;
            _vm.CalculateCommand.Execute(null);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Закрытие не должно терять работу молча: если есть позиции, не
        /// применённые к модели, окно предлагает применить их. Затем изменённый
        /// каталог сохраняется.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // An empty summary skips the prompt entirely and goes straight to saving the catalog.
            var unapplied = _vm.PendingSummary();
            if (unapplied.Count > 0)
            {
                var choice = MessageDialog.Choose("Расчёт немоделируемых", MessageKind.Question,
                    "Изменения не применены",
                    "Если закрыть окно сейчас, эти позиции не попадут в модель:\n"
                    + string.Join("\n", unapplied.Select(p => "• " + p)) + "\n\nКаталог сохраняется автоматически — его это не касается.",
                    new[] { "Применить и закрыть", "Закрыть без применения", "Вернуться" }, 0, 2);
                // Index 2 ("Return") and any negative result, such as the dialog dismissed without
                // a choice, cancel the close. "Apply and close" also cancels when ApplyToModel
                // returns false, so a failed apply never discards pending positions.
                if (choice == 2 || choice < 0 || (choice == 0 && !_vm.ApplyToModel()))
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Ошибка сохранения каталога не мешает закрытию окна.
            try { _vm.SaveCatalogIfChanged(); }
            catch (Exception ex) { MessageDialog.Error("Расчёт немоделируемых", "Не удалось сохранить каталог", ex.Message); }
        }

        /// <summary>Кнопка «⚙» открывает и закрывает всплывающую панель настроек.</summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e) => SettingsPopup.IsOpen = !SettingsPopup.IsOpen;

        private void ClosePopup(object sender, RoutedEventArgs e) => SettingsPopup.IsOpen = false;

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = AddButton };
            // Если выбран комплект или позиция комплекта — первым пунктом
            // предлагается добавить позицию в этот комплект.
            var current = _vm.SelectedTreeItem?.Complex ?? _vm.Catalog.FindComplex(_vm.SelectedTreeItem?.Type?.ComplexId);
            if (current != null)
            {
                menu.Items.Add(Header("В комплект"));
                menu.Items.Add(Item($"Позиция в «{current.Name}»", () => _vm.AddPosition(current)));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(Header("Основные группы"));
            menu.Items.Add(Item("Крепления труб", () => _vm.NewPlain(NmMethod.PipeFixtures)));
            menu.Items.Add(Item("Крепления воздуховодов", () => _vm.NewPlain(NmMethod.DuctFixtures)));
            menu.Items.Add(Item("Окраска", () => _vm.NewPlain(NmMethod.Paint)));
            menu.Items.Add(Item("По изоляции, без комплекта", () => _vm.NewPlain(NmMethod.ByInsulation)));
            menu.Items.Add(Item("Вводится вручную", () => _vm.NewPlain(NmMethod.Manual)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Header("Комплекты"));
            menu.Items.Add(Item("Новый комплект изоляции", () => _vm.NewComplex(NmComplexKind.Insulation)));
            menu.Items.Add(Item("Новый комплект огнезащиты", () => _vm.NewComplex(NmComplexKind.FireProtection)));
            menu.IsOpen = true;
        }

        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            // Дублирует выделенный комплект или типоразмер.
            var item = _vm.SelectedTreeItem;
            if (item?.Complex != null) _vm.DuplicateComplex(item.Complex);
            else if (item?.Type != null) _vm.DuplicateType(item.Type);
        }

        /// <summary>
        /// Контекстное меню дерева: пункты по контексту.
        /// Типоразмер: дублировать; для позиции «По изоляции» — переместить в
        /// другой комплект и вынести из комплекта; удалить.
        /// Комплект: дублировать; позиция в комплект; удалить.
        /// </summary>
        private void TreeList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Правый клик на НЕВЫДЕЛЕННОЙ строке обязан работать с ЭТОЙ строкой:
            // меню открывается до того, как WPF выделит строку под курсором.
            var fromRow = (e.OriginalSource as FrameworkElement)?.DataContext as NmTreeItem;
            // Prefer the row under the cursor; fall back to the bound selection only when the
            // click did not land on a tree item (for example, on empty space).
            var item = fromRow ?? _vm.SelectedTreeItem;
            var menu = TreeList.ContextMenu;
            menu.Items.Clear();
            // Section rows and empty space get no menu: the items were cleared above and Handled
            // suppresses opening the empty ContextMenu.
            if (item == null || item.IsSection) { e.Handled = true; return; }
            // Syncs the selection to the right-clicked row so the menu's actions and the rest of
            // the UI refer to the same item.
            _vm.SelectedTreeItem = item;
            var complex = item.Complex;
            if (complex != null)
            {
                menu.Items.Add(Item("Дублировать комплект", () => _vm.DuplicateComplex(complex)));
                menu.Items.Add(Item("Позиция в комплект", () => _vm.AddPosition(complex)));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Удалить комплект…", () => _vm.DeleteComplex(complex)));
                // A complex row gets only complex actions; the type branch below assumes Type is
                // set whenever Complex is null.
                return;
            }
            var type = item.Type;
            menu.Items.Add(Item("Дублировать", () => _vm.DuplicateType(type)));
            if (type.Method == NmMethod.ByInsulation)
            {
                var move = new MenuItem { Header = "Переместить в комплект" };
                // The current complex is excluded as a target. With no other complexes, the
                // submenu stays visible but disabled.
                foreach (var c in _vm.Catalog.Complexes.Where(c => c.Id != type.ComplexId))
                {
                    // Captures a per-iteration copy for the click lambda.
                    var target = c;
                    move.Items.Add(Item(target.Name, () => _vm.MoveToComplex(type, target.Id)));
                }
                move.IsEnabled = move.Items.Count > 0;
                menu.Items.Add(new Separator());
                menu.Items.Add(move);
                // Only a position already inside a complex can be taken out; a null ComplexId
                // means it already has its own rule.
                if (type.ComplexId != null)
                    menu.Items.Add(Item("Вынести из комплекта (своё правило)", () => _vm.MoveToComplex(type, null)));
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Удалить…", () => _vm.DeleteType(type)));
        }

        private static MenuItem Item(string header, Action run)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => run();
            return item;
        }

        /// <summary>
        /// Disabled bold entries act as non-clickable group captions inside the menu.
        /// </summary>
        private static MenuItem Header(string text) => new()
        {
            Header = text.ToUpperInvariant(), IsEnabled = false, FontSize = 11, FontWeight = FontWeights.Bold
        };

        // Выделенные строки, снятые на PreviewMouseLeftButtonDown: к моменту
        // Click по галочке ListBox уже сводит выделение к одной строке, и без
        // снимка применить галочку ко всем выделенным было бы нельзя.
        private List<NmSystemItem> _selectionSnapshot;

        private void SystemsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => _selectionSnapshot = SystemsList.SelectedItems.OfType<NmSystemItem>().ToList();

        /// <summary>
        /// Галочка типа системы: при нескольких выделенных строках
        /// распространяется на ВСЕ выделенные (как пробел по ним).
        /// </summary>
        private void SystemCheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox box || box.DataContext is not NmSystemItem item) return;
            var selection = _selectionSnapshot;
            // With a single selected row, or when the clicked box is outside the snapshot, the
            // CheckBox's own binding is the only change. Propagation happens only when the clicked
            // row was part of a multi-row selection.
            if (selection is { Count: > 1 } && selection.Contains(item))
                _vm.SetSystemsChecked(selection, box.IsChecked == true);
        }

        /// <summary>Пробел по выделению переключает галочки систем.</summary>
        private void SystemsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space) return;
            // Only rows with IsSystem take part; if none do, the key is left unhandled for the
            // ListBox.
            var selected = SystemsList.SelectedItems.OfType<NmSystemItem>().Where(s => s.IsSystem).ToList();
            if (selected.Count == 0) return;
            // The first selected system decides the direction: all get the inverse of its state,
            // so mixed selections become uniform rather than each one flipping.
            _vm.SetSystemsChecked(selected, !selected[0].IsChecked);
            e.Handled = true;
        }

        /// <summary>Назад к каталогу.</summary>
        private void GoToCatalog_Click(object sender, RoutedEventArgs e) => Tabs.SelectedIndex = 0;

        /// <summary>
        /// «Из каталога»: меню позиций каталога, вводимых вручную.
        /// </summary>
        private void FromCatalog_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = FromCatalogButton };
            // An empty list still opens a menu with a disabled hint instead of doing nothing.
            if (_vm.ManualTypes.Count == 0)
                menu.Items.Add(new MenuItem { Header = "В каталоге нет позиций «Вручную»", IsEnabled = false });
            foreach (var t in _vm.ManualTypes)
                menu.Items.Add(Item(string.IsNullOrEmpty(t.Unit) ? t.Name : $"{t.Name}, {t.Unit}",
                    () => _vm.AddManualFromCatalogCommand.Execute(t)));
            menu.IsOpen = true;
        }
    }
}
