using System;
using System.Windows;
using LorroFen.Core.Licensing;
using LorroFen.Services.Common;
using LorroFen.Themes;
using LorroFen.Views.Common;
using Wpf.Ui.Controls;

namespace LorroFen.Views.Auth
{
    /// <summary>
    /// Открытие ссылки через оболочку Windows (браузер по умолчанию).
    /// Делегат <see cref="Open"/> можно подменить.
    /// </summary>
    internal static class ExternalLink
    {
        /// <summary>
        /// This field can be reassigned so that links are not opened through the shell.
        /// </summary>
        internal static Action<string> Open = OpenInShell;

        private static void OpenInShell(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to launch the link is shown as a warning and not rethrown, so the
                // click handler never fails.
                MessageDialog.Warning
                (
                    "Аккаунт LorroFen",
                    "Не удалось открыть ссылку",
                    url,
                    ex.Message
                );
            }
        }
    }

    /// <summary>
    /// Окно согласия на обработку персональных данных:
    /// «Принять» сохраняет согласие через <see cref="AuthService"/>,
    /// «Выйти» выполняет выход из аккаунта и скрывает вкладку плагина.
    /// </summary>
    public partial class ConsentWindow : Window
    {
        private readonly AuthService _auth;
        private ConsentInfo _consent;

        /// <summary>Итог окна. `Declined` означает выход из аккаунта.</summary>
        public ConsentOutcome Outcome { get; private set; }

        /// <summary>
        /// Уведомление пользователя после отказа от согласия.
        /// </summary>
        internal Action<string> NotifyDeclined = message =>
            LorroFen.Views.Common.MessageDialog.Info
            (
                "Аккаунт LorroFen",
                "Вы вышли из аккаунта",
                message,
                ""
            );

        /// <summary>
        /// Сообщение, показываемое после отказа от согласия.
        /// </summary>
        internal const string DeclinedMessage =
            "Без согласия на обработку персональных данных плагин LorroFen недоступен.\n\n"
            + "Выход не удаляет учётную запись. Удалить её и данные можно запросом на privacy@plugin-support.example.";

        public ConsentWindow(AuthService auth, ConsentInfo consent)
        {
            // The theme is applied before InitializeComponent, so the XAML loads with the theme's
            // resources already in place.
            LorrofenTheme.Apply(this);
            InitializeComponent();
            _auth = auth;
            // A null consent becomes one that requires acceptance, so the window still opens. Its
            // Version and links may then be empty.
            _consent = consent ?? new ConsentInfo { consent_required = true };
        }

        /// <summary>
        /// Показ окна модально поверх владельца (окна WPF или дескриптора окна).
        /// <see cref="Outcome"/> различает принятое согласие и выход из аккаунта.
        /// </summary>
        public static ConsentOutcome Ask
        (
            AuthService auth,
            ConsentInfo consent,
            Window owner = null,
            IntPtr ownerHandle = default
        )
        {
            var window = new ConsentWindow(auth, consent);
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (ownerHandle != IntPtr.Zero)
            {
                // Gives the dialog a native owner (a Win32 handle such as the host window). This
                // keeps it modal and in front of a window that is not WPF.
                new System.Windows.Interop.WindowInteropHelper(window)
                {
                    Owner = ownerHandle
                };
            }

            window.ShowDialog();
            // If the window is closed without either button, Outcome keeps its default enum value.
            return window.Outcome;
        }

        /// <summary>Версия документов, для которой показываем согласие.</summary>
        internal string ConsentVersion => _consent.Version;

        private async void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled for the whole request, so Accept and Decline cannot run at
            // the same time or twice.
            SetBusy(true);
            ErrorText.Visibility = Visibility.Collapsed;
            try
            {
                var result = await _auth.AcceptConsentAsync(_consent.Version);
                if (result.Success)
                {
                    Outcome = ConsentOutcome.Accepted;
                    Close();
                    return;
                }
                if (result.Consent != null)
                {
                    // The server can send back newer consent data. The next Accept then sends that
                    // version, not the one the window opened with.
                    _consent = result.Consent;
                }
                ShowError(result.ErrorMessage ?? "Не удалось сохранить согласие.");
            }
            catch (Exception ex)
            {
                ShowError("Системная ошибка: " + ex.Message);
            }
            finally
            {
                // This also runs after a successful Close. Resetting the buttons on a closed
                // window has no effect.
                SetBusy(false);
            }
        }

        private async void Decline_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            try
            {
                await _auth.LogoutAsync();
            }
            catch
            {
                // If the async logout fails, the synchronous Logout runs instead. The user is
                // signed out locally either way.
                _auth.Logout();
            }

            // Hiding the tab and setting Declined happen whatever the logout outcome, so a decline
            // always ends in the signed-out state.
            PlusTab.SetVisible(false);
            Outcome = ConsentOutcome.Declined;
            Close();
            // The notice is shown only after this window has closed, so the two dialogs never
            // overlap.
            NotifyDeclined(DeclinedMessage);
        }

        /// <summary>Ссылка на согласие: открыть в браузере.</summary>
        private void ConsentLink_Click(object sender, RoutedEventArgs e)
        {
            // The link comes from the current consent and may be empty for the fallback consent.
            ExternalLink.Open(_consent.ConsentLink);
        }

        /// <summary>Ссылка на политику: открыть в браузере.</summary>
        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            ExternalLink.Open(_consent.PrivacyLink);
        }

        private void SetBusy(bool busy)
        {
            AcceptBtn.IsEnabled = !busy;
            DeclineBtn.IsEnabled = !busy;
            AcceptBtn.Content = busy ? "Сохранение..." : "Принять";
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
