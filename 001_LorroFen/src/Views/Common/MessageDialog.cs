/*
 * Shows themed message dialogs in place of standard message boxes. A private constructor sets the
 * title, the icon glyph and colour, and the instruction, message and details blocks, hiding each
 * block whose text is blank. Info, Warning and Error show one OK button. Ask shows a Yes/No pair
 * whose default may be No. Choose replaces the button row with one stacked button per choice. Each
 * variant goes through ShowModal, which picks an owner window before showing the dialog modally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using LorroFen.Themes;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace LorroFen.Views.Common
{
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Index of the clicked choice button in Choose; it stays -1 when the dialog closes any
        /// other way, and Choose maps that to cancelIndex.
        /// </summary>
        int _choice = -1;

        MessageDialog(string command, MessageKind kind, string instruction, string message, string details)
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();

            Title = TitleFor(command);

            // Kinds other than Warning, Error and Question, Info included, fall to the last arm
            // and get the i glyph in the same colour as Question.
            var (glyph, color) = kind switch
            {
                MessageKind.Warning => ("!", Color.FromRgb(0xE6, 0x7E, 0x22)),
                MessageKind.Error => ("✕", Color.FromRgb(0xCF, 0x46, 0x36)),
                MessageKind.Question => ("?", Color.FromRgb(0x0E, 0x63, 0x9C)),
                _ => ("i", Color.FromRgb(0x0E, 0x63, 0x9C)),
            };
            GlyphText.Text = glyph;
            GlyphCircle.Background = new SolidColorBrush(color);

            InstructionText.Text = instruction ?? string.Empty;
            InstructionText.Visibility = VisibleIf(!string.IsNullOrWhiteSpace(instruction));

            MessageText.Text = message ?? string.Empty;
            MessageText.Visibility = VisibleIf(!string.IsNullOrWhiteSpace(message));

            DetailsText.Text = details ?? string.Empty;
            DetailsExpander.Visibility = VisibleIf(!string.IsNullOrWhiteSpace(details));
        }

        static Visibility VisibleIf(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Заголовок окна с именем команды.</summary>
        public static string TitleFor(string command)
        {
            // A null or blank command gives just the bracketed prefix; otherwise the name is
            // trimmed, e.g. " Export " becomes "[LorroFen] — Export".
            return string.IsNullOrWhiteSpace(command) ? "[LorroFen]" : $"[LorroFen] — {command.Trim()}";
        }

        public static void Info(string command, string instruction, string message = "", string details = "")
        {
            ShowSingle(command, MessageKind.Info, instruction, message, details);
        }

        public static void Warning(string command, string instruction, string message = "", string details = "")
        {
            ShowSingle(command, MessageKind.Warning, instruction, message, details);
        }

        public static void Error(string command, string instruction, string message = "", string details = "")
        {
            ShowSingle(command, MessageKind.Error, instruction, message, details);
        }

        static void ShowSingle(string command, MessageKind kind, string instruction, string message, string details)
        {
            var dialog = new MessageDialog(command, kind, instruction, message, details);
            dialog.PrimaryButton.Content = "OK";
            dialog.PrimaryButton.Appearance = ControlAppearance.Primary;
            dialog.PrimaryButton.IsDefault = true;
            // With OK as both default and cancel, Enter and Esc both close the dialog; ShowSingle
            // ignores the result.
            dialog.PrimaryButton.IsCancel = true;
            dialog.SecondaryButton.Visibility = Visibility.Collapsed;
            dialog.FocusOnLoad(dialog.PrimaryButton);
            ShowModal(dialog);
        }

        /// <summary>
        /// Да/Нет вместо стандартного WPF-окна. <paramref name="defaultNo"/> — деструктивное
        /// действие; фокус идёт на «Нет», фокус и фон достаются только самой кнопке по умолчанию.
        /// </summary>
        public static bool Ask(string command, string instruction, string message = "",
                               string yesText = "Да", string noText = "Нет", bool defaultNo = true)
        {
            var dialog = new MessageDialog(command, MessageKind.Question, instruction, message, string.Empty);
            dialog.PrimaryButton.Content = yesText;
            dialog.SecondaryButton.Content = noText;
            // No stays the cancel button whatever defaultNo is, so Esc or closing the window makes
            // Ask return false.
            dialog.SecondaryButton.IsCancel = true;

            // Example: defaultNo true makes No the default, highlighted and focused button, so
            // Enter answers No; with false, Yes gets all three.
            var defaultButton = defaultNo ? dialog.SecondaryButton : dialog.PrimaryButton;
            defaultButton.IsDefault = true;
            defaultButton.Appearance = ControlAppearance.Primary;
            dialog.FocusOnLoad(defaultButton);

            return ShowModal(dialog) == true;
        }

        /// <summary>
        /// Много вариантов действия — вместо списка командных строк внутри одного TaskDialog.
        /// Возвращает номер варианта либо <paramref name="cancelIndex"/>.
        /// </summary>
        public static int Choose(string command, MessageKind kind, string instruction, string message,
                                 IReadOnlyList<string> choices, int defaultIndex = 0, int cancelIndex = -1,
                                 string details = "")
        {
            if (choices == null || choices.Count == 0)
                throw new ArgumentException("Нужен хотя бы один вариант", nameof(choices));

            var dialog = new MessageDialog(command, kind, instruction, message, details);
            dialog.ButtonsRow.Visibility = Visibility.Collapsed;
            dialog.ChoicesPanel.Visibility = Visibility.Visible;

            Wpf.Ui.Controls.Button defaultButton = null;
            for (var i = 0; i < choices.Count; i++)
            {
                // Copied so each click handler records its own index, not the loop variable shared
                // by all iterations.
                var index = i;
                var button = new Wpf.Ui.Controls.Button
                {
                    Content = choices[i],
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, i == 0 ? 0 : 6, 0, 0),
                    IsDefault = i == defaultIndex,
                    IsCancel = i == cancelIndex,
                    Appearance = i == defaultIndex ? ControlAppearance.Primary : ControlAppearance.Secondary,
                };
                button.Click += (_, _) =>
                {
                    // The index is stored before DialogResult closes the dialog, so Choose can
                    // read it after ShowDialog returns.
                    dialog._choice = index;
                    dialog.DialogResult = true;
                };

                if (i == defaultIndex)
                    defaultButton = button;

                dialog.ChoicesPanel.Children.Add(button);
            }

            // If defaultIndex lies outside 0..Count-1, no button is default or highlighted and
            // nothing gets focus on load.
            if (defaultButton != null)
                dialog.FocusOnLoad(defaultButton);

            ShowModal(dialog);

            // Example: choices A, B, C with cancelIndex 2: clicking B returns 1, Esc clicks C and
            // returns 2, and closing the window leaves _choice at -1, which also returns 2.
            return dialog._choice < 0 ? cancelIndex : dialog._choice;
        }

        void FocusOnLoad(IInputElement element)
        {
            Loaded += (_, _) =>
            {
                // Runs once the window has loaded and its controls can take focus; both logical
                // and keyboard focus are set.
                element.Focus();
                System.Windows.Input.Keyboard.Focus(element);
            };
        }

        static bool? ShowModal(MessageDialog dialog)
        {
            AttachOwner(dialog);
            return dialog.ShowDialog();
        }

        static void AttachOwner(Window dialog)
        {
            try
            {
                // The active, loaded WPF window of this process, other than the dialog itself,
                // becomes the owner, so the dialog stays above it.
                var owner = PresentationSource.CurrentSources
                                              .OfType<HwndSource>()
                                              .Select(s => s.RootVisual)
                                              .OfType<Window>()
                                              .FirstOrDefault(w => w.IsActive && w.IsLoaded && w != dialog);
                if (owner != null)
                {
                    dialog.Owner = owner;
                    return;
                }

                // With no such window, the process's main window handle, which may belong to a
                // non-WPF host, is set as owner through WindowInteropHelper.
                var mainWindow = Process.GetCurrentProcess().MainWindowHandle;
                if (mainWindow != IntPtr.Zero)
                    new WindowInteropHelper(dialog) { Owner = mainWindow };
            }
            catch (Exception)
            {
                // If the owner lookup throws, the dialog is shown unowned and centred on the
                // screen.
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        void Primary_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        void Secondary_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
