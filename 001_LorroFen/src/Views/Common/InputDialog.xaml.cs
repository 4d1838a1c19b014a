/*
 * Asks for one line of text in a themed modal dialog; the caller reads Value once ShowDialog
 * returns, which gives true from OK or Enter and false from Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorroFen.Themes;

namespace LorroFen.Views.Common;

/// <summary>
/// Диалог ввода одной строки (Wpf.Ui):
/// ShowDialog возвращает true по ОК и Enter, иначе false.
/// </summary>
public partial class InputDialog
{
    public string Value => InputBox.Text;

    public InputDialog(string title, string prompt, string defaultValue = "", string okText = "ОК", string hint = "")
    {
        LorrofenTheme.Apply(this);
        InitializeComponent();

        Title = title;
        // Trailing colons and spaces are stripped, so "Name: " shows as "Name".
        PromptText.Text = prompt.TrimEnd(':', ' ');
        InputBox.Text = defaultValue;
        OkButton.Content = okText;

        if (hint.Length > 0)
        {
            HintText.Text = hint;
            HintText.Visibility = Visibility.Visible;
        }

        // Focus and select-all wait for Loaded so that typing replaces the default value.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter closes the dialog the same way OK does.
        if (e.Key == Key.Return) DialogResult = true;
    }
}
