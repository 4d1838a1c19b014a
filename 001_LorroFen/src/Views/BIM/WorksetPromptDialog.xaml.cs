/*
 * Modal prompt with two static entry points: AskName edits a name that a validator checks on every
 * change, and Pick chooses an index from a list. Both build the dialog through the private
 * constructor, which fills the texts and takes the owner only if it is already loaded, then block
 * in ShowDialog. OK accepts only while its button is enabled, so any other way of closing returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorroFen.Themes;
using Wpf.Ui.Controls;

namespace LorroFen.Views.BIM;

/// <summary>
/// Самостоятельный диалог ввода для редактора рабочих наборов.
///
/// <para>
/// Владелец передаётся явно и назначается, только если его окно уже загружено.
/// </para>
/// </summary>
public partial class WorksetPromptDialog : Window
{
    /// <summary>
    /// Returns an error text for a candidate name, or null or empty when the name is acceptable;
    /// only AskName sets it, so Pick never validates.
    /// </summary>
    private Func<string, string?>? _validate;

    private WorksetPromptDialog(Window? owner, string instruction, string? message, string okText)
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();

        if (owner is { IsLoaded: true }) Owner = owner;

        InstructionText.Text = instruction;
        MessageText.Text = message ?? string.Empty;
        // A null, empty or whitespace-only message hides the message line.
        MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        OkButton.Content = okText;
    }

    /// <summary>Ввод имени с проверкой вживую; null — отмена.</summary>
    public static string? AskName(Window? owner, string instruction, string? message,
        string initial, Func<string, string?> validate, string okText)
    {
        var dialog = new WorksetPromptDialog(owner, instruction, message, okText) { _validate = validate };
        dialog.NameBox.Text = initial ?? string.Empty;
        // Runs once before showing, so an invalid initial name starts with OK disabled and the
        // error visible.
        dialog.Revalidate();
        dialog.Loaded += (_, _) =>
        {
            dialog.NameBox.Focus();
            dialog.NameBox.SelectAll();
            Keyboard.Focus(dialog.NameBox);
        };

        // The returned name is trimmed, although the validator saw the untrimmed text.
        return dialog.ShowDialog() == true ? dialog.NameBox.Text.Trim() : null;
    }

    /// <summary>Выбор варианта из списка; null — отмена.</summary>
    public static int? Pick(Window? owner, string instruction, string? message,
        IReadOnlyList<string> options, int defaultIndex, string okText)
    {
        var dialog = new WorksetPromptDialog(owner, instruction, message, okText);
        dialog.NameBox.Visibility = Visibility.Collapsed;
        dialog.Choice.Visibility = Visibility.Visible;
        dialog.Choice.ItemsSource = options.ToList();
        // Clamps defaultIndex into range: with 3 options, 5 gives 2 and -1 gives 0; an empty list
        // selects nothing.
        dialog.Choice.SelectedIndex = options.Count == 0 ? -1 : Math.Max(0, Math.Min(defaultIndex, options.Count - 1));
        dialog.OkButton.IsEnabled = options.Count > 0;
        dialog.ErrorText.Text = options.Count == 0 ? "Подходящих наборов нет" : string.Empty;
        dialog.Loaded += (_, _) => dialog.Choice.Focus();

        return dialog.ShowDialog() == true && dialog.Choice.SelectedIndex >= 0
            ? dialog.Choice.SelectedIndex
            : null;
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e) => Revalidate();

    private void Revalidate()
    {
        // Without a validator, as on the Pick path, OK keeps the enabled state the caller set.
        if (_validate == null) return;
        var problem = _validate(NameBox.Text) ?? string.Empty;
        ErrorText.Text = problem;
        OkButton.IsEnabled = problem.Length == 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!OkButton.IsEnabled) return;
        DialogResult = true;
    }
}
