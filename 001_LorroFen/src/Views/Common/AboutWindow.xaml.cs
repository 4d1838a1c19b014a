using System;
using System.Diagnostics;
using System.Windows;
using LorroFen.Core.Telemetry;
using LorroFen.Services.Common;

namespace LorroFen.Views.Common
{
    /// <summary>
    /// «О плагине»: установленная версия, последняя версия и история изменений из changelog,
    /// ссылки на установщики.
    /// </summary>
    public partial class AboutWindow : Window
    {
        private ChangelogInfo _changelog;

        public AboutWindow()
        {
            Themes.LorrofenTheme.Apply(this);
            InitializeComponent();
            VersionText.Text = "Установлена версия " + ClientInfo.PluginVersionFull;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If loading fails, only the error is shown. The return skips the rest, so the
                // download buttons keep their initial state and the status text stays visible.
                _changelog = await new ChangelogService().GetChangelogAsync();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не удалось загрузить историю изменений: " + ex.Message;
                return;
            }

            var latest = _changelog?.latest_version;
            // With no latest version in the changelog, the line stays empty.
            LatestText.Text = latest == null
                ? string.Empty
                : VersionUtil.IsNewer(latest, ClientInfo.PluginVersion)
                    ? "Доступна версия " + latest + "."
                    : "Установлена последняя версия.";
            StatusText.Visibility = Visibility.Collapsed;
            ChangelogList.ItemsSource = _changelog?.versions;
            // Each button is enabled only when its link is non-empty.
            DownloadSingleBtn.IsEnabled = !string.IsNullOrEmpty(_changelog?.download_url_single);
            DownloadMultiBtn.IsEnabled = !string.IsNullOrEmpty(_changelog?.download_url_multi);
        }

        private void DownloadSingle_Click(object sender, RoutedEventArgs e) => OpenDownload(_changelog?.download_url_single);

        private void DownloadMulti_Click(object sender, RoutedEventArgs e) => OpenDownload(_changelog?.download_url_multi);

        /// <summary>
        /// As UpdatePolicy opens its download page: the link is resolved through the changelog
        /// service and only an absolute http or https address is opened.
        /// </summary>
        private async void OpenDownload(string link)
        {
            string url = null;
            try
            {
                // Resolution errors are ignored. url stays null, TryCreate then fails, and the
                // warning below is shown.
                url = await ChangelogService.ResolveDownloadUrlAsync(link);
            }
            catch (Exception)
            {
            }

            // Only an absolute http or https address is opened. Anything else shows the raw link
            // in a warning.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                MessageDialog.Warning("О плагине", "Ссылка на установщик недоступна", link ?? string.Empty);
                return;
            }

            try
            {
                // UseShellExecute hands the address to the system's default handler.
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageDialog.Warning("О плагине", "Не удалось открыть ссылку", uri.ToString(), ex.Message);
            }
        }
    }
}
