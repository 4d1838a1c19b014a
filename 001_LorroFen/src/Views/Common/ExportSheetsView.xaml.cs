using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LorroFen.Models.Common.ExportSheets;
using LorroFen.Services.Common.Logging;
using LorroFen.Themes;
using LorroFen.ViewModels.Common;
using Microsoft.Extensions.Logging;

namespace LorroFen.Views.Common;

/// <summary>
/// WPF-окно «Экспорт листов»: дерево листов с чекбоксами и выбором строк (клик, Ctrl/Shift+клик),
/// попапы профилей и наборов, пикер параметров для шаблонов имени файла.
/// </summary>
public partial class ExportSheetsView
{
    private SheetTreeNode? _anchor;
    private TextBox? _paramTarget;
    private int? _typedStart;
    private ScrollViewer? _treeScrollViewer;

    public ExportSheetsView()
    {
        // The theme is applied before InitializeComponent so the XAML resolves its resources
        // against it.
        LorrofenTheme.Apply(this);
        InitializeComponent();

        // Сбой внутри WPF без нашего кода в стеке не должен ронять окно — такие исключения глотаем
        // и пишем в лог, плагин работает дальше.
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        // Unsubscribing on close matters because the handler is on the shared Dispatcher, which
        // outlives this window.
        Closed += (_, _) => Dispatcher.UnhandledException -= OnDispatcherUnhandledException;
    }

    private ExportSheetsViewModel? Vm => DataContext as ExportSheetsViewModel;

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // A null stack trace counts as ours and is left unhandled; only traces without any
        // "LorroFen." frame are swallowed.
        if (e.Exception.StackTrace?.Contains("LorroFen.") ?? true) return;
        e.Handled = true;
        Log.For<ExportSheetsView>().LogError(e.Exception, "Сбой отрисовки WPF в окне «Экспорт листов» подавлен — окно продолжает работу");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ClosePopups(object sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = false;
        SetsPopup.IsOpen = false;
    }

    /// <summary>
    /// Refreshing the list re-runs ProfileMark_Loaded for every row, so the tick follows a profile
    /// switch made since the last opening.
    /// </summary>
    private void ProfilePopup_Opened(object sender, EventArgs e) => ProfileList.Items.Refresh();

    private void ProfileButton_Click(object sender, RoutedEventArgs e) => ProfilePopup.IsOpen = !ProfilePopup.IsOpen;

    private void SetsButton_Click(object sender, RoutedEventArgs e) => SetsPopup.IsOpen = !SetsPopup.IsOpen;

    // Отметка активного профиля в списке профилей.
    private void ProfileMark_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock mark)
            mark.Visibility = Equals(mark.Tag, (object?)Vm?.ActiveProfile) ? Visibility.Visible : Visibility.Hidden;
    }

    private void ProfileItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string profile }) Vm?.SelectProfileCommand.Execute(profile);
        ProfilePopup.IsOpen = false;
    }

    // Шапка дерева выравнивается по его вьюпорту: справа в шапке заполнитель шириной
    // с вертикальный скроллбар дерева.
    private void SheetTreeView_Loaded(object sender, RoutedEventArgs e)
    {
        _treeScrollViewer = FindDescendant<ScrollViewer>(SheetTreeView);
        if (_treeScrollViewer == null)
        {
            // The template may not have built the ScrollViewer yet; retrying at Loaded priority
            // waits for it, and retries again if it is still missing.
            Dispatcher.BeginInvoke(() => SheetTreeView_Loaded(sender, e), System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        _treeScrollViewer.ScrollChanged += (_, _) => UpdateHeaderScrollFiller();
        UpdateHeaderScrollFiller();
    }

    private void UpdateHeaderScrollFiller()
    {
        if (_treeScrollViewer == null) return;
        // The difference between full width and viewport width is the vertical scrollbar width,
        // e.g. 300 - 283 = 17, or 0 when no scrollbar is shown.
        var vertical = _treeScrollViewer.ActualWidth - _treeScrollViewer.ViewportWidth;
        HeaderScrollFiller.Width = vertical > 0 ? vertical : 0;
    }

    // ToolTip задан всегда — для необрезанного текста подсказка повторила бы то, что уже на экране.
    // Меряем текст и показываем подсказку только для реально обрезанного.
    private void TrimmedText_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is TextBlock textBlock && !IsTextTrimmed(textBlock)) e.Handled = true;
    }

    private static bool IsTextTrimmed(TextBlock textBlock)
    {
        var typeface = new System.Windows.Media.Typeface(
            textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
        var formatted = new System.Windows.Media.FormattedText(
            textBlock.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            textBlock.FlowDirection,
            typeface,
            textBlock.FontSize,
            System.Windows.Media.Brushes.Black,
            System.Windows.Media.VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
        // The half-pixel slack keeps rounding in the measurement from counting text that fits
        // exactly as trimmed.
        return formatted.Width > textBlock.ActualWidth + 0.5;
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed) return typed;
            // Depth-first search: the first match in child order wins, including matches nested
            // inside earlier children.
            if (FindDescendant<T>(child) is { } inner) return inner;
        }
        return default;
    }

    private void SheetRow_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Чекбокс в строке обрабатывает клик сам.
        if (IsWithin<CheckBox>(e.OriginalSource as DependencyObject)) return;
        if (sender is not FrameworkElement { DataContext: SheetTreeNode node } || !node.IsSheet) return;

        // Range selection indexes only leaves visible under the filter, so hidden sheets between
        // anchor and click are never selected.
        var rows = VisibleLeaves();

        // Shift+клик: выделить диапазон от якоря до строки клика, границы включительно; прежнее выделение
        // сбрасывается. Если якорь или строка клика скрыты фильтром — клик ничего не меняет.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && _anchor is { IsSheet: true })
        {
            var anchorIndex = rows.IndexOf(_anchor);
            var clickIndex = rows.IndexOf(node);
            if (anchorIndex >= 0 && clickIndex >= 0)
            {
                // Swapping lets the range run either up or down from the anchor.
                if (anchorIndex > clickIndex) (anchorIndex, clickIndex) = (clickIndex, anchorIndex);
                ClearRowSelection();
                for (var i = anchorIndex; i <= clickIndex; i++) rows[i].IsRowSelected = true;
            }
            return;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            node.IsRowSelected = !node.IsRowSelected;
            // The anchor moves even when Ctrl deselects, so a later Shift+click ranges from this
            // row.
            _anchor = node;
        }
        else
        {
            ClearRowSelection();
            node.IsRowSelected = true;
            _anchor = node;
        }
    }

    private void SheetCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: SheetTreeNode node } checkBox || !node.IsSheet) return;

        // Чекбокс кликнутой записи меняется стандартно (TwoWay); если она входит в выделение,
        // прочие выделенные записи получают то же состояние.
        var value = checkBox.IsChecked == true;
        var selected = AllLeaves().Where(n => n.IsRowSelected).ToList();
        // A click on an unselected row, or a selection of one, changes only that checkbox.
        if (!node.IsRowSelected || selected.Count <= 1) return;
        foreach (var other in selected) other.IsChecked = value;
    }

    /// <summary>
    /// With no view model the lists are empty, so selection handlers do nothing.
    /// </summary>
    private List<SheetTreeNode> AllLeaves() => Vm?.SheetTree.SelectMany(n => n.Leaves()).ToList() ?? [];

    private List<SheetTreeNode> VisibleLeaves() => AllLeaves().Where(n => n.IsVisible).ToList();

    private void ClearRowSelection()
    {
        foreach (var leaf in AllLeaves()) leaf.IsRowSelected = false;
    }

    private static bool IsWithin<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source != null)
        {
            if (source is T) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    private void OpenParamPicker_Click(object sender, RoutedEventArgs e)
    {
        // Opening from the button is not tied to a typed bracket, so Insert must not replace back
        // to one.
        _typedStart = null;
        ShowParamPicker(TemplateBox, ExportParamSource.All, string.Empty, focusSearch: true);
    }

    // Недавний параметр — вставка в поле шаблона в позицию курсора.
    private void RecentParam_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ExportRecentParam recent }) return;
        _typedStart = null;
        _paramTarget = TemplateBox;
        Insert(recent.Token);
    }

    private void ShowParamPicker(TextBox target, ExportParamSource source, string query, bool focusSearch)
    {
        if (Vm == null) return;

        _paramTarget = target;
        Vm.OpenParamPicker(source, query);
        ParamPopup.PlacementTarget = target;
        ParamPopup.IsOpen = true;
        SelectFirstParam();

        if (focusSearch)
            Dispatcher.BeginInvoke(() =>
            {
                ParamSearch.Focus();
                ParamSearch.CaretIndex = ParamSearch.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ParamPopup_Closed(object sender, EventArgs e) => _typedStart = null;

    // TextChanged шаблонного поля с фокусом: открывающая скобка ({, <, [) открывает пикер,
    // ввод после неё фильтрует список.
    private void TemplateBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only typing with focus counts; text set by binding or by Insert itself must not reopen
        // the picker.
        if (sender is not TextBox box || !box.IsKeyboardFocusWithin) return;

        var caret = box.CaretIndex;
        var before = box.Text[..Math.Min(caret, box.Text.Length)];
        var open = before.LastIndexOfAny(['{', '<', '[']);
        var closed = before.LastIndexOfAny(['}', '>', ']']);
        // A closing bracket after the last opening one means the token is complete, so there is
        // nothing to filter.
        if (open < 0 || closed > open)
        {
            if (_typedStart != null) ParamPopup.IsOpen = false; // незакрытой скобки нет — пикер закрываем
            return;
        }

        // A bracket with no mapped source leaves the picker and _typedStart unchanged.
        if (ExportParamTokens.SourceOfBracket(before[open]) is not { } source) return;
        // For "A_{Лис" with the caret at the end, open is 2 and the query is "Лис".
        var query = before[(open + 1)..];

        if (!ParamPopup.IsOpen || !ReferenceEquals(_paramTarget, box))
            ShowParamPicker(box, source, query, focusSearch: false);
        else
        {
            // Пикер уже открыт для этого поля — только обновляем фильтр.
            Vm?.OpenParamPicker(source, query);
            SelectFirstParam();
        }

        // Remembering the bracket position marks the picker as opened by typing, which routes keys
        // to the list and tells Insert what to replace.
        _typedStart = open;
    }

    // Нажатия в шаблонном поле разыгрываются в списке, пока popup открыт вводом скобки: стрелки, Enter, Esc.
    private void TemplateBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When the picker was opened from the button, keys in the field behave normally.
        if (ParamPopup.IsOpen && _typedStart != null)
            e.Handled = HandleListKey(e.Key);
    }

    private void ParamSearch_PreviewKeyDown(object sender, KeyEventArgs e) => e.Handled = HandleListKey(e.Key);

    private void ParamSearch_TextChanged(object sender, TextChangedEventArgs e)
        => Dispatcher.BeginInvoke(SelectFirstParam, System.Windows.Threading.DispatcherPriority.Background);

    // Стрелки переходят по параметрам в обход заголовков групп, Enter вставляет выбранный,
    // Esc закрывает пикер и возвращает фокус в поле.
    private bool HandleListKey(Key key)
    {
        var items = ParamList.Items.OfType<ExportParamEntry>().ToList();
        var current = ParamList.SelectedIndex;
        switch (key)
        {
            case Key.Down:
                // If no parameter lies below, the selection stays put but the key is still
                // consumed.
                for (var i = current + 1; i < items.Count; i++)
                    if (!items[i].IsHeader) { SelectParam(i); break; }
                return true;
            case Key.Up:
                for (var i = current - 1; i >= 0; i--)
                    if (!items[i].IsHeader) { SelectParam(i); break; }
                return true;
            case Key.Return:
                if (ParamList.SelectedItem is ExportParamEntry { IsHeader: false } entry) Insert(entry.Token);
                return true;
            case Key.Escape:
                ParamPopup.IsOpen = false;
                _paramTarget?.Focus();
                return true;
            default:
                return false;
        }
    }

    private void SelectFirstParam()
    {
        var first = ParamList.Items.OfType<ExportParamEntry>().ToList().FindIndex(i => !i.IsHeader);
        if (first >= 0) SelectParam(first);
    }

    private void SelectParam(int index)
    {
        ParamList.SelectedIndex = index;
        ParamList.ScrollIntoView(ParamList.SelectedItem);
    }

    private void ParamList_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the list's empty space or scrollbar do not insert.
        if (!IsWithin<ListBoxItem>(e.OriginalSource as DependencyObject)) return;
        if (ParamList.SelectedItem is ExportParamEntry { IsHeader: false } entry) Insert(entry.Token);
    }

    // Токен вставляется в позицию курсора; если пикер открыт вводом скобки — заменяет текст от скобки до курсора.
    private void Insert(string token)
    {
        var box = _paramTarget ?? TemplateBox;
        var text = box.Text ?? string.Empty;
        var selStart = Math.Min(box.SelectionStart, text.Length);
        var end = Math.Min(selStart + box.SelectionLength, text.Length);

        var start = selStart;
        // Typed bracket mode replaces from the bracket to the caret and ignores any selection;
        // e.g. "A_{Лис" with typedStart 2 becomes "A_" + token.
        if (_typedStart is { } typedStart && typedStart <= selStart)
        {
            end = selStart;
            start = typedStart;
        }

        // Setting Text fires TextChanged, but focus is elsewhere (the popup or search) at that
        // moment, so the picker is not reopened.
        box.Text = text[..start] + token + text[end..];
        box.CaretIndex = start + token.Length;

        // Clearing first keeps the Closed handler and later typing from seeing a stale bracket
        // position.
        _typedStart = null;
        ParamPopup.IsOpen = false;
        Vm?.RememberParameter(token);
        box.Focus();
    }
}
