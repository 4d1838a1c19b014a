using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using LorroFen.Core.Telemetry;
using LorroFen.Services.Common.Logging;
using LorroFen.Views.Common;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Что делать со старой версией плагина: когда предупреждать, когда останавливать команды, куда вести
    /// за обновлением. Сервер отдаёт только подсказки, а решение за плагином.
    /// </summary>
    public static class UpdatePolicy
    {
        private const string FallbackDownloadUrl = "https://www.plugin-downloads.example";

        private static readonly object _lock = new object();
        private static string _minSupported;
        private static string _message;
        private static bool _forceUpdate;

        // Окно оповещения показываем строго один раз за сессию.
        private static int _shown;

        // Окно показываем на Idling только после того, как ответ сервера применён.
        private static volatile bool _helloCompleted;

        /// <summary>
        /// Нужно ли обновление. Минимально поддерживаемую версию сравниваем с установленной
        /// по той же логике, что и в проверке обновлений.
        /// </summary>
        public static bool NeedsUpdate
        {
            get
            {
                lock (_lock)
                {
                    // With no server hints yet, _minSupported is null; the result then depends on
                    // how VersionUtil treats null.
                    return VersionUtil.IsNewer(_minSupported, ClientInfo.PluginVersion);
                }
            }
        }

        /// <summary>Использование команд заблокировано, установленная версия не дотягивает до минимальной.</summary>
        public static bool IsBlocked
        {
            get
            {
                lock (_lock)
                {
                    // Blocking needs both the server force flag and an installed version below the
                    // minimum; the flag alone blocks nothing.
                    return _forceUpdate && VersionUtil.IsNewer(_minSupported, ClientInfo.PluginVersion);
                }
            }
        }

        /// <summary>
        /// Применяет ответ сервера к политике.
        /// </summary>
        public static void Apply(ServerVersionHints hints)
        {
            // A missing response leaves the previous hints in place instead of clearing them.
            if (hints == null)
            {
                return;
            }

            lock (_lock)
            {
                _minSupported = hints.min_supported_version;
                _message = hints.update_message;
                _forceUpdate = hints.force_update.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Подписывается на простой Revit после загрузки, чтобы показать окно уже поверх работы и не
        /// задерживать запуск.
        /// </summary>
        public static void WatchStartup(UIControlledApplication application)
        {
            try
            {
                application.Idling += OnIdling;
            }
            catch (Exception exception)
            {
                Log.For("ClientInfo").LogWarning(exception, "Не удалось подписаться на Idling");
            }
        }

        internal static void HelloCompleted()
        {
            _helloCompleted = true;
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            // The window waits until HelloCompleted, so it is never judged on empty hints; until
            // then each idle tick returns early.
            if (!_helloCompleted)
            {
                return;
            }

            if (sender is UIApplication application)
            {
                application.Idling -= OnIdling;
            }

            TryShowOnce();
        }

        /// <summary>Показывает окно обновления один раз, если оно нужно.</summary>
        public static void TryShowOnce()
        {
            if (!NeedsUpdate)
            {
                return;
            }

            // Interlocked.Exchange makes only the first caller show the window even across
            // threads.
            if (Interlocked.Exchange(ref _shown, 1) == 1)
            {
                return;
            }

            Show(false);
        }

        /// <summary>Окно для случая, когда команды заблокированы.</summary>
        public static void ShowBlocking()
        {
            // The blocking window always shows, and it marks the session so the non-blocking one
            // will not follow it.
            Interlocked.Exchange(ref _shown, 1);
            Show(true);
        }

        private static void Show(bool blocking)
        {
            try
            {
                string minSupported;
                string message;
                // Both values are copied under the lock so the text uses one consistent server
                // response.
                lock (_lock)
                {
                    minSupported = _minSupported;
                    message = _message;
                }

                // A server message replaces the built-in text completely, for both blocking and
                // non-blocking cases.
                var text = !string.IsNullOrWhiteSpace(message)
                    ? message
                    : "Установлена версия " + ClientInfo.PluginVersion + ", минимальная поддерживаемая — " + minSupported +
                      ". " + (blocking
                          ? "Чтобы продолжить работу с командами LorroFen, установите новую версию плагина."
                          : "Работа не блокируется, но в старой версии возможны ошибки, и исправления для неё не выходят. Рекомендуем обновить плагин.");

                if (MessageDialog.Ask("Обновление", blocking ? "Нужно обновить плагин" : "Версия плагина устарела", text, "Скачать", blocking ? "Закрыть" : "Позже", false))
                {
                    OpenDownloadPage();
                }
            }
            catch (Exception exception)
            {
                Log.For("ClientInfo").LogWarning(exception, "Не удалось показать уведомление об обновлении");
            }
        }

        /// <summary>
        /// The page is looked up and opened off the UI thread so the dialog closes without waiting
        /// on the network.
        /// </summary>
        private static void OpenDownloadPage()
        {
            // Ссылку берём из changelog; если сеть или файл недоступны, открываем адрес по умолчанию.
            Task.Run(async () =>
            {
                var url = FallbackDownloadUrl;
                try
                {
                    var changelog = await new ChangelogService().GetChangelogAsync().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(changelog?.download_url_single))
                    {
                        url = await ChangelogService.ResolveDownloadUrlAsync(changelog.download_url_single).ConfigureAwait(false);
                    }
                }
                catch
                {
                }

                // Only absolute http or https links are opened; anything else from the changelog
                // is replaced by the default address.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                {
                    url = FallbackDownloadUrl;
                }

                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception exception)
                {
                    Log.For("ClientInfo").LogWarning(exception, "Не удалось открыть {Url}", url);
                }
            });
        }
    }
}
