/*
 * Shows the signed-in account: on load it sends the stored auth token to the account info
 * endpoint, then fills in the email and a license list cut down to one row per module by
 * OnePerModule. If the request fails with no status or a 5xx status, it falls back to the local
 * license cache files to show the remaining offline time, then to the emergency access notice, and
 * otherwise shows an error. Logout signs out, resets the license cache and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorroFen.Commands;
using LorroFen.Core.Licensing;
using LorroFen.Services.Common;
using LorroFen.Views.Common;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace LorroFen.Views.Auth
{
    public partial class AccountWindow : Window
    {
        private readonly AuthService _auth;
        private readonly ApiClient _api;

        public AccountWindow()
        {
            Themes.LorrofenTheme.Apply(this);
            InitializeComponent();

            // Ограничиваем высоту окна рабочей областью экрана, чтобы кнопки не уходили за край
            this.MaxHeight = SystemParameters.WorkArea.Height - 40;

            _auth = Host.GetService<AuthService>();
            _api = Host.GetService<ApiClient>();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a token no request is sent: the user gets an error dialog and the window
                // closes before any field is filled.
                var token = _auth.GetToken();
                if (string.IsNullOrEmpty(token))
                {
                    MessageDialog.Error("Аккаунт LorroFen", "Вход не выполнен",
                        "Токен авторизации не найден — войдите в аккаунт заново.");
                    Close();
                    return;
                }

                // The token goes in the JSON body; the response carries Success, StatusCode,
                // ErrorMessage and the typed Data used below.
                var response = await _api.PostAsync<AccountInfoResponse>("/account/info", new
                {
                    token = token
                });

                if (response.Success && response.Data != null)
                {
                    EmailText.Text = response.Data.email ?? string.Empty;

                    // Успешный вывод данных в онлайн — сбрасываем состояние автономного режима
                    OfflineText.Visibility = Visibility.Collapsed;

                    // A null or empty license list shows a gray notice; LicensesList is made
                    // visible only in the other branch.
                    if (response.Data.licenses == null || response.Data.licenses.Count == 0)
                    {
                        StatusText.Text = "У вас нет активных подписок.";
                        StatusText.Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(170, 170, 170));
                    }
                    else
                    {
                        StatusText.Visibility = Visibility.Collapsed;
                        LicensesList.Visibility = Visibility.Visible;
                        LicensesList.ItemsSource = OnePerModule(response.Data.licenses);
                    }
                }
                else
                {
                    // StatusCode 0 or any 5xx counts as a network problem and enables the offline
                    // paths; a 401, for example, goes straight to the error text in the last
                    // branch.
                    bool isNetworkError = response.StatusCode == 0 || response.StatusCode >= 500;
                    if (isNetworkError)
                    {
                        // Ищем наименьший оставшийся срок среди кэшей лицензий плагинов на компьютере
                        TimeSpan? minTokenTime = null;
                        var appFolder = HardwareInfoHelper.AppDataDir();
                        if (System.IO.Directory.Exists(appFolder))
                        {
                            // A missing app folder or no matching files leaves minTokenTime null,
                            // which leads on to the emergency check.
                            var tokenFiles = System.IO.Directory.GetFiles(appFolder, "license_cache_*.dat");
                            foreach (var file in tokenFiles)
                            {
                                // The part of the file name after the prefix and before the
                                // extension is the key passed to GetLastSuccessfulCheck; a
                                // MinValue result is skipped.
                                var pluginNameMangled = System.IO.Path.GetFileNameWithoutExtension(file).Replace("license_cache_", "");
                                var lastSuccess = LicenseManager.GetLastSuccessfulCheck(pluginNameMangled);
                                if (lastSuccess != DateTime.MinValue)
                                {
                                    // Offline use lasts three days from the last successful check:
                                    // a check 1 day 5 hours ago leaves 1 day 19 hours, shown as 1
                                    // дн. 19 ч. 0 мин.; expired caches are ignored and the
                                    // smallest positive remainder wins.
                                    var remaining = TimeSpan.FromDays(3) - (DateTime.Now - lastSuccess);
                                    if (remaining > TimeSpan.Zero)
                                    {
                                        if (minTokenTime == null || remaining < minTokenTime)
                                            minTokenTime = remaining;
                                    }
                                }
                            }
                        }

                        // The cache countdown takes priority over emergency access; the emergency
                        // notice appears only when no cache has time left.
                        if (minTokenTime != null)
                        {
                            EmailText.Text = "Автономный режим";
                            StatusText.Visibility = Visibility.Collapsed;
                            OfflineText.Text = "Нет связи с сервером. Лицензия не проверена!\n" +
                                               $"Осталось: {minTokenTime.Value.Days} дн. {minTokenTime.Value.Hours} ч. {minTokenTime.Value.Minutes} мин.";
                            OfflineText.Visibility = Visibility.Visible;
                        }
                        else if (LicenseManager.IsEmergencyAccessActive)
                        {
                            // Сервер лицензий недоступен, но действует резервный срок —
                            // предупреждаем, до какого дня команды работают без проверки.
                            EmailText.Text = "Аварийный режим";
                            StatusText.Visibility = Visibility.Collapsed;
                            OfflineText.Text = "Сервер лицензий временно недоступен. Команды работают без проверки\n" +
                                               $"до {EmergencyAccess.LastDayText} включительно (по Москве).";
                            OfflineText.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // A network failure with neither offline path available ends in the
                            // same red error text as a non-network failure.
                            StatusText.Text = "Ошибка загрузки данных: " + response.ErrorMessage;
                            StatusText.Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(255, 85, 85));
                        }
                    }
                    else
                    {
                        StatusText.Text = "Ошибка загрузки данных: " + response.ErrorMessage;
                        StatusText.Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(255, 85, 85));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the request, the cache scan or the UI updates is shown as a
                // system error instead of escaping the async void handler.
                StatusText.Text = "Системная ошибка: " + ex.Message;
                StatusText.Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(255, 85, 85));
            }
        }

        /// <summary>
        /// Лицензий может быть НЕСКОЛЬКО на один модуль (например, пробная и платная).
        /// Показываем ровно одну строку на модуль — «главную»: с самым поздним сроком,
        /// при равном сроке платная раньше пробной. Срок разбирается из expires_at_str
        /// по известным форматам. Порядок модулей — как в LicenseModules.All.
        /// </summary>
        private static readonly string[] DateFormats = { "dd.MM.yyyy", "d.M.yyyy", "M/d/yyyy", "MM/dd/yyyy", "yyyy-MM-dd" };

        /// <summary>
        /// Tries each format in DateFormats with the invariant culture; a null or unparsable
        /// expires_at_str yields DateTime.MinValue, so that license counts as the earliest expiry.
        /// </summary>
        internal static DateTime ParseLicenseExpiry(LicenseDto l) =>
            System.DateTime.TryParseExact(l.expires_at_str ?? "", DateFormats, System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None, out var expiry) ? expiry : DateTime.MinValue;

        internal static int ModuleOrder(LicenseDto l)
        {
            // The position in LicenseModules.All sets the display order; a plugin not found there
            // gets int.MaxValue and goes after all known modules.
            var index = Array.IndexOf(LicenseModules.All, l.plugin_name);
            return index >= 0 ? index : int.MaxValue;
        }

        private static List<LicenseDto> OnePerModule(IEnumerable<LicenseDto> licenses)
        {
            // Groups by plugin name, with null treated as empty. Each group keeps the latest
            // expiry and, on a tie, the non-trial license, since false sorts before true. Groups
            // are then ordered by ModuleOrder and, on equal order, by name ignoring case. Example:
            // a trial and a paid license ending the same day leave only the paid one.
            return licenses
                .GroupBy(l => l.plugin_name ?? "")
                .Select(g => g.OrderByDescending(ParseLicenseExpiry)
                              .ThenBy(l => l.license_type == "trial")
                              .First())
                .OrderBy(ModuleOrder)
                .ThenBy(l => l.plugin_name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            LogoutBtn.IsEnabled = false;
            try
            {
                await _auth.LogoutAsync();
                // ResetCache runs only if LogoutAsync succeeds; any exception from either call
                // falls back to the synchronous Logout, and the steps after finally run in both
                // cases.
                Host.GetService<LicenseManager>().ResetCache();
            }
            catch
            {
                _auth.Logout();
            }
            finally
            {
                LogoutBtn.IsEnabled = true;
            }
            PlusTab.SetVisible(false);
            MessageDialog.Info("Аккаунт LorroFen", "Вы вышли из аккаунта", "");
            Close();
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e) => ExternalLink.Open("https://vendor.example/privacy.html");

        private void ConsentLink_Click(object sender, RoutedEventArgs e) => ExternalLink.Open("https://vendor.example/consent.html");

        private void DataRequest_Click(object sender, RoutedEventArgs e) =>
            ExternalLink.Open(PersonalData.DataRequestMailto);
    }
}
