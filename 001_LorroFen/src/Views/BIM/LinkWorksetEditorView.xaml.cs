using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LorroFen.Themes;
using LorroFen.ViewModels.BIM;
using LorroFen.Services.Common.Logging;
using LorroFen.Views.Common;
using Microsoft.Extensions.Logging;

namespace LorroFen.Views.BIM;

/// <summary>
/// Окно «Редактор РН связей проекта».
///
/// Правки копятся в строках и применяются вызовом <c>ApplyChanges</c> модели представления;
/// при закрытии с неприменёнными правками окно предлагает применить их, отбросить или вернуться.
/// </summary>
public partial class LinkWorksetEditorView : Window
{
    /// <summary>
    /// Срез строк, выделенных ДО того, как мышь нажата.
    ///
    /// <para>
    /// DataGrid при одиночном клике СНИМАЕТ выделение со всех строк, кроме той, что под
    /// курсором, — а открытие комбо и есть клик по ячейке. Из-за этого SelectedItems к моменту
    /// SelectionChanged уже содержал бы одну строку. Снимок берём на
    /// PreviewMouseLeftButtonDown — именно там ещё выделена вся выбранная группа.
    /// </para>
    /// </summary>
    private List<LinkRowViewModel>? _selectionSnapshot;

    /// <summary>Идёт распространение выбора на группу — событие вложенной смены не обрабатывать.</summary>
    private bool _applying;

    public LinkWorksetEditorView()
    {
        // The theme is applied before InitializeComponent so the XAML loads with the theme already
        // in place.
        LorrofenTheme.Apply(this);
        InitializeComponent();
        Closing += OnClosing;
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        // The handler is removed on close so that, once this window is gone, this handler no
        // longer deals with dispatcher exceptions.
        Closed += (_, _) => Dispatcher.UnhandledException -= OnDispatcherUnhandledException;
    }

    private LinkWorksetEditorViewModel? Vm => DataContext as LinkWorksetEditorViewModel;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Without a view model, or with no pending edits, the window closes without asking.
        if (Vm is not { HasPendingChanges: true } vm) return;

        var result = MessageDialog.Choose(
            "Редактор РН связей",
            MessageKind.Question,
            "Изменения не применены",
            $"Изменено связей: {vm.ChangedCount}. Если закрыть окно сейчас, в модель они не попадут.",
            new[] { "Применить и закрыть", "Закрыть без применения", "Вернуться" }, 0, 2, "");

        // The buttons are indexed 0 apply, 1 discard and 2 return, and a negative result means the
        // dialog was dismissed. Closing stops on return or dismissal, or when applying the edits
        // reports failure, so unapplied edits are not lost.
        if (result == 2 || result < 0 || (result == 0 && !vm.ApplyChanges()))
            e.Cancel = true;
    }

    /// <summary>
    /// WPF-сбой отрисовки в ЭТОМ окне не должен ронять сеанс работы с Revit.
    ///
    /// <para>
    /// Исключения, в стеке которых нет собственного кода (или стек неизвестен), здесь
    /// трактуются как нефатальные: событие помечается обработанным, окно продолжает работу.
    /// Обработчик снимается при закрытии окна, чтобы не перехватывать чужие сбои.
    /// </para>
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // If the stack mentions "LorroFen." or is null, the exception is left unhandled and goes
        // on as usual.
        if (e.Exception.StackTrace?.Contains("LorroFen.") ?? true) return;

        e.Handled = true;
        Log.For<LinkWorksetEditorView>().LogError(e.Exception,
            "Сбой отрисовки WPF в окне «Редактор РН связей» подавлен — окно продолжает работу");
    }

    // ------------------------------------------------------------------
    // Массовая операция: назначить РН / закрепить выбранной группе связей
    // ------------------------------------------------------------------

    /// <summary>Фиксирует выделение до любой смены выбора этим кликом.</summary>
    private void LinksGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The snapshot is retaken on every click, so it always holds the selection from just
        // before the current click.
        _selectionSnapshot = LinksGrid.SelectedItems.OfType<LinkRowViewModel>().ToList();
    }

    /// <summary>Цели распространения: остальные выбранные строки, если кликнут в неё, а не мимо.</summary>
    private IEnumerable<LinkRowViewModel> Targets(LinkRowViewModel row)
    {
        var snapshot = _selectionSnapshot;
        // With no snapshot, one row or fewer, or a click on a row outside the group, nothing
        // spreads.
        if (snapshot == null || snapshot.Count <= 1 || !snapshot.Contains(row))
            return Enumerable.Empty<LinkRowViewModel>();

        // Rows are compared by reference, so only the clicked row instance itself is excluded.
        return snapshot.Where(r => !ReferenceEquals(r, row));
    }

    /// <summary>Галка «Закрепить»: новое состояние передаётся остальным строкам выделенной группы.</summary>
    private void PinCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.DataContext is not LinkRowViewModel row) return;

        // The checkbox has already toggled by Click, so IsChecked holds the new state.
        var pin = box.IsChecked == true;
        foreach (var other in Targets(row)) other.IsPinned = pin;
    }

    private void InstanceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Spread(sender, (r, w) => r.SelectedInstanceWorkset = w);

    private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Spread(sender, (r, w) => r.SelectedTypeWorkset = w);

    /// <summary>
    /// Выбор набора в строке = тот же выбор у всех строк выделенной группы.
    ///
    /// <para>
    /// Реакция ТОЛЬКО на действие пользователя (фокус внутри СВОЕГО комбо): иначе
    /// программная смена выбора в одной из строк тихо назначила бы этот набор всей группе.
    /// </para>
    /// </summary>
    private void Spread(object sender, System.Action<LinkRowViewModel, WorksetItem> set)
    {
        // The flag stops re-entry, because setting other rows' worksets can raise SelectionChanged
        // on their combos. The focus check limits spreading to the combo the user is working in.
        if (_applying || sender is not ComboBox { IsKeyboardFocusWithin: true } box) return;
        if (box.DataContext is not LinkRowViewModel row || box.SelectedItem is not WorksetItem value) return;

        var others = Targets(row).ToList();
        // With no other rows to change, the flag is never set.
        if (others.Count == 0) return;

        _applying = true;
        try
        {
            foreach (var other in others) set(other, value);
        }
        finally
        {
            // Resetting in finally keeps spreading working after a setter throws.
            _applying = false;
        }
    }
}
