/*
 * Runs sign-in, registration and password reset as three panels in one window, with ShowPanel
 * showing one and clearing every error line. Each handler checks its fields, marks its button busy
 * through SetBusy, awaits the matching AuthService call and shows the result or the error, then
 * restores the button in finally. A successful login may first need consent through the AskConsent
 * delegate and then closes with a true DialogResult. Registration sends the consent version held
 * in _registrationConsent, which a failed response can replace.
 */
using System;
using System.Windows;
using System.Windows.Input;
using LorroFen.Core.Licensing;
using LorroFen.Services.Common;

namespace LorroFen.Views.Auth
{
    public partial class AuthWindow : Window
    {
        private readonly AuthService _auth;

        /// <summary>
        /// Called after a successful login that carries consent data; only a Declined outcome stops
        /// the login. It is internal and assignable, and the constructor defaults it to
        /// ConsentWindow.Ask with this window as owner.
        /// </summary>
        internal Func<ConsentInfo, ConsentOutcome> AskConsent;

        // Согласие из ответа на регистрацию (ссылки, версия). До ответа сервера — набор по умолчанию.
        private ConsentInfo _registrationConsent = new ConsentInfo();

        /// <summary>
        /// Internal and assignable like AskConsent; by default it shows an info dialog with a fixed
        /// title.
        /// </summary>
        internal Action<string, string> Notify = (instruction, message) =>
            Views.Common.MessageDialog.Info("Аккаунт LorroFen", instruction, message);

        /// <summary>
        /// The public constructor resolves AuthService from Host and passes it to the injectable
        /// constructor.
        /// </summary>
        public AuthWindow() : this(Host.GetService<AuthService>()) { }

        // Внедрение сервиса — чтобы окно можно было тестировать без Revit-хоста
        internal AuthWindow(AuthService auth)
        {
            Themes.LorrofenTheme.Apply(this);
            InitializeComponent();
            _auth = auth;
            // Запрос согласия на обработку персональных данных
            AskConsent = info => ConsentWindow.Ask(_auth, info, this);
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed, but the password is taken as typed, so any spaces in it are
            // kept.
            var email = LoginEmail.Text.Trim();
            var password = LoginPassword.Password;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowError(LoginError, "Заполните все поля."); return;
            }

            SetBusy(LoginBtn, true, "ВХОД...");
            try
            {
                var result = await _auth.LoginAsync(email, password);
                // When the server sends no consent data, login goes straight to the notice; a
                // declined consent returns early, and finally still restores the button.
                if (result.Success)
                {
                    // Согласие на ПД запрашиваем до сообщения «Вы вошли в аккаунт» —
                    // иначе отказ после такого сообщения выглядел бы откатом уже выполненного входа
                    if (result.Consent != null && AskConsent(result.Consent) == ConsentOutcome.Declined)
                    {
                        LoginPassword.Clear();   // окно остаётся открытым
                        return;
                    }
                    Notify("Вы вошли в аккаунт", "");
                    // CloseWithResult sets DialogResult to true, so a modal caller sees that the
                    // login succeeded.
                    CloseWithResult(true);
                }
                else
                {
                    ShowError(LoginError, result.ErrorMessage ?? "Ошибка сервера.");
                }
            }
            catch (Exception ex)
            {
                ShowError(LoginError, "Системная ошибка: " + ex.Message);
            }
            finally
            {
                SetBusy(LoginBtn, false, "ВОЙТИ");
            }
        }

        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            var email = RegEmail.Text.Trim();
            var password = RegPassword.Password;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowError(RegError, "Заполните все поля."); return;
            }
            // IsChecked is nullable, so an indeterminate box counts as unchecked.
            if (RegConsent.IsChecked != true)
            {
                ShowError(RegError, "Отметьте согласие на обработку персональных данных.");
                return;
            }

            SetBusy(RegisterBtn, true, "РЕГИСТРАЦИЯ...");
            try
            {
                // Версию подтверждаемого текста берём из последнего ответа сервера —
                // иначе сервер сочтёт это подтверждением устаревшей версии и попросит повторно
                var result = await _auth.RegisterAsync(email, password, _registrationConsent.Version);
                if (result.Success)
                {
                    Notify("Аккаунт создан", "Теперь войдите с этим адресом и паролем.");
                    LoginEmail.Text = email;
                    // After registering, the user is moved to the login panel with the email
                    // filled in; no sign-in happens here.
                    ShowPanel(LoginPanel);
                }
                else
                {
                    // Сервер прислал актуальное согласие — галку нужно поставить заново
                    if (result.Consent != null)
                    {
                        _registrationConsent = result.Consent;
                        // The box is cleared so the user must agree again to the newly received
                        // version before the next attempt.
                        RegConsent.IsChecked = false;
                    }
                    ShowError(RegError, result.ErrorMessage ?? "Ошибка регистрации.");
                }
            }
            catch (Exception ex)
            {
                ShowError(RegError, "Системная ошибка: " + ex.Message);
            }
            finally
            {
                SetBusy(RegisterBtn, false, "ЗАРЕГИСТРИРОВАТЬСЯ");
                // Must run after SetBusy has restored the label, because UpdateRegisterButton does
                // nothing while the busy text is shown; if the server cleared the box, for
                // example, the button ends up disabled.
                UpdateRegisterButton();
            }
        }

        // Кнопка активна только с галкой согласия. Во время отправки IsEnabled занят
        // индикацией, восстановим по её окончании
        private void RegConsent_Changed(object sender, RoutedEventArgs e) => UpdateRegisterButton();
        /// <summary>
        /// Clicking the label text toggles the box; a null state becomes checked.
        /// </summary>
        private void RegConsentText_MouseDown(object sender, MouseButtonEventArgs e)
            => RegConsent.IsChecked = RegConsent.IsChecked != true;

        private void UpdateRegisterButton()
        {
            // The busy state is found by comparing against the exact label passed to SetBusy in
            // Register_Click, so both strings must stay identical.
            if (Equals(RegisterBtn.Content, "РЕГИСТРАЦИЯ...")) return;
            RegisterBtn.IsEnabled = RegConsent.IsChecked == true;
        }

        // Ссылки берём из согласия, полученного с сервера, — и смена URL без обновления плагина
        // не разъезжается с текстом формы, на который пользователь дал согласие
        private void ConsentLink_Click(object sender, RoutedEventArgs e)
            => ExternalLink.Open(_registrationConsent.ConsentLink);
        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
            => ExternalLink.Open(_registrationConsent.PrivacyLink);

        private async void SendCode_Click(object sender, RoutedEventArgs e)
        {
            var email = ResetEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                ShowError(ResetError, "Укажите email."); return;
            }

            // Clears an earlier error before sending, so a stale message does not sit beside the
            // new result.
            ResetError.Visibility = Visibility.Collapsed;
            SetBusy(SendCodeBtn, true, "ОТПРАВКА...");
            try
            {
                var result = await _auth.RequestPasswordResetAsync(email);
                if (result.Success)
                {
                    // The same text is shown on any successful reply, without saying whether the
                    // account exists.
                    ResetInfo.Text = "Если аккаунт существует, код отправлен на email. Введите его ниже.";
                    ResetInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    ShowError(ResetError, result.ErrorMessage ?? "Не удалось отправить код.");
                }
            }
            catch (Exception ex) { ShowError(ResetError, "Системная ошибка: " + ex.Message); }
            finally { SetBusy(SendCodeBtn, false, "ПОЛУЧИТЬ КОД"); }
        }

        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Reads the email from the same field as SendCode_Click, so the request uses whatever
            // address is in that field now, not necessarily the one the code was sent to.
            var email = ResetEmail.Text.Trim();
            var code = ResetCode.Text.Trim();
            var password = ResetNewPassword.Password;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(password))
            {
                ShowError(ResetError, "Заполните email, код и новый пароль."); return;
            }

            SetBusy(ResetBtn, true, "СОХРАНЕНИЕ...");
            try
            {
                var result = await _auth.ResetPasswordAsync(email, code, password);
                if (result.Success)
                {
                    Notify("Пароль изменён", "Войдите с новым паролем.");
                    LoginEmail.Text = email;
                    // As with registration, success returns to the login panel with the email
                    // filled in rather than signing in.
                    ShowPanel(LoginPanel);
                }
                else
                {
                    ShowError(ResetError, result.ErrorMessage ?? "Не удалось сменить пароль.");
                }
            }
            catch (Exception ex) { ShowError(ResetError, "Системная ошибка: " + ex.Message); }
            finally { SetBusy(ResetBtn, false, "СМЕНИТЬ ПАРОЛЬ"); }
        }

        // --- Переключение панелей ---
        private void GoLogin_Click(object sender, MouseButtonEventArgs e) => ShowPanel(LoginPanel);
        private void GoRegister_Click(object sender, MouseButtonEventArgs e) => ShowPanel(RegisterPanel);
        private void GoReset_Click(object sender, MouseButtonEventArgs e)
        {
            // Hides the earlier code-sent notice each time the reset panel is opened.
            ResetInfo.Visibility = Visibility.Collapsed;
            ShowPanel(ResetPanel);
        }

        private void ShowPanel(UIElement panel)
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Collapsed;
            ResetPanel.Visibility = Visibility.Collapsed;
            // Exactly one panel is visible afterwards, and the error lines of all three panels are
            // hidden, including the one shown.
            panel.Visibility = Visibility.Visible;
            // Сброс подсказок об ошибках в других панелях
            LoginError.Visibility = RegError.Visibility = ResetError.Visibility = Visibility.Collapsed;
        }

        // DialogResult бросает, если окно показано не модально.
        private void CloseWithResult(bool result)
        {
            // Close runs whether or not setting DialogResult succeeded.
            try { DialogResult = result; } catch (System.InvalidOperationException) { }
            Close();
        }

        private static void ShowError(System.Windows.Controls.TextBlock block, string msg)
        {
            block.Text = msg;
            block.Visibility = Visibility.Visible;
        }

        private static void SetBusy(System.Windows.Controls.Button btn, bool busy, string text)
        {
            // Busy means disabled; the label doubles as the busy marker that UpdateRegisterButton
            // checks.
            btn.IsEnabled = !busy;
            btn.Content = text;
        }
    }
}
