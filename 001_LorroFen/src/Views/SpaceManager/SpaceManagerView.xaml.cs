/*
 * Window code-behind that binds a SpaceManagerViewModel and lets the user insert tokens into
 * template text fields. Each insert button carries its target TextBox in Tag; clicking it opens a
 * menu with a rule-name entry followed by the view model's room parameter names, and choosing one
 * replaces the field's selection with a token from ValueTemplate.ForParameter. While the window is
 * open, it also intercepts unhandled dispatcher exceptions so the window survives them.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using LorroFen.Services.Common.Logging;
using LorroFen.Themes;
using LorroFen.Views.Common;
using LorroFen.Core.SpaceManager;
using LorroFen.ViewModels.SpaceManager;

namespace LorroFen.Views.SpaceManager;

/// <summary>
/// Окно «Менеджер пространств». Кнопка у поля шаблона значения открывает меню, из которого
/// в поле вставляется параметр помещения или название правила.
/// </summary>
public partial class SpaceManagerView : Window
{
    public SpaceManagerView(SpaceManagerViewModel viewModel)
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();
        DataContext = viewModel;
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        // The dispatcher is shared with other windows on the same thread, so the handler must be
        // removed on close; otherwise this closed window would keep swallowing their exceptions
        // and stay referenced.
        Closed += (_, _) => Dispatcher.UnhandledException -= OnDispatcherUnhandledException;
    }

    private void InsertParameter_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the TextBox to edit; a missing Tag or a DataContext of
        // another type makes the click do nothing.
        if (sender is not Button { Tag: TextBox box } button ||
            DataContext is not SpaceManagerViewModel viewModel)
            return;

        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        // If the style key is not found, the menu keeps the default WPF look.
        if (TryFindResource("LorrofenContextMenuStyle") is Style contextStyle)
            menu.Style = contextStyle;
        menu.Items.Add(Item("{Правило} — название правила", "Правило"));
        // The separator appears only when there are parameter names, so an empty list shows just
        // the rule entry.
        if (viewModel.RoomParameterNames.Count > 0)
            menu.Items.Add(new Separator());

        foreach (var name in viewModel.RoomParameterNames)
            menu.Items.Add(Item(name, name));
        menu.IsOpen = true;

        // The local function captures box, so every item inserts into the field whose button was
        // clicked.
        MenuItem Item(string text, string parameter)
        {
            var item = new MenuItem { Header = new TextBlock { Text = text } };
            item.Click += (_, _) => Insert(box, ValueTemplate.ForParameter(parameter));
            return item;
        }
    }

    private static void Insert(TextBox box, string token)
    {
        // Example: Text "AB-CD", SelectionStart 2, SelectionLength 1, token "X"; Remove gives
        // "ABCD", Insert gives "ABXCD", and the caret lands at 3, just after the token. With no
        // selection, the length is 0 and the token is simply inserted.
        var caret = box.SelectionStart;
        var text = box.Text ?? string.Empty;
        box.Text = text.Remove(caret, box.SelectionLength).Insert(caret, token);
        box.CaretIndex = caret + token.Length;
        // Focus goes back to the field from the menu so typing can continue right after the token.
        box.Focus();
    }

    /// <summary>
    /// Все необработанные исключения диспетчера помечаются обработанными, чтобы окно продолжало
    /// работу. О собственных сбоях окна пользователю показывается сообщение, остальные только пишутся в лог.
    /// </summary>
    private void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        // A null stack trace also counts as the window's own failure, so in that case the user
        // still sees the error dialog.
        var ownFailure = e.Exception.StackTrace?.Contains("LorroFen.") ?? true;
        Log.For<SpaceManagerView>().LogError(
            e.Exception,
            ownFailure
                ? "Ошибка в окне «Менеджер пространств»"
                : "Сбой отрисовки WPF в окне «Менеджер пространств» подавлен — окно продолжает работу");
        if (ownFailure)
            MessageDialog.Error("Менеджер пространств", "Ошибка в окне команды",
                e.Exception.Message, e.Exception.ToString());
    }
}
