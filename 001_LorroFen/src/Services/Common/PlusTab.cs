using LorroFen.Services.Common.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Вкладка Plus видна только тем же пользователям, для которых разрешён Plus-модуль.
    /// </summary>
    public static class PlusTab
    {
        /// <summary>
        /// Matched against both Id and Title, so the tab is found whichever of the two the ribbon
        /// builder set to this text.
        /// </summary>
        public const string Name = "LorroFen Plus";
        private const int CacheDays = 3;

        private static Dispatcher _ui;
        private static bool _visible;
        private static bool _started;

        /// <summary>
        /// Запоминает UI dispatcher и сразу показывает или скрывает вкладку по свежему кешу.
        /// </summary>
        public static void Start()
        {
            // Start must run on the UI thread: the dispatcher captured here is where every later
            // visibility change is marshalled.
            _ui = Dispatcher.CurrentDispatcher;
            _started = true;
            // The cached decision is applied at once so the tab does not flicker while the online
            // check is still running.
            SetVisible(HasCachedAccess());
            RefreshInBackground();
        }

        /// <summary>
        /// Возвращает true для Plus-вкладки, пока она скрыта приложением.
        /// </summary>
        public static bool IsHiddenTab(Autodesk.Windows.RibbonTab tab)
        {
            return !tab.IsVisible && (tab.Id == Name || tab.Title == Name);
        }

        /// <summary>
        /// Повторно применяет текущее состояние, когда ComponentManager создал вкладку после первой попытки.
        /// </summary>
        public static void Reapply() => SetVisible(_visible);

        private static bool HasCachedAccess()
        {
            try
            {
                if (!Host.GetService<AuthService>().IsLoggedIn())
                    return false;

                var checkedAt = LicenseManager.GetLastSuccessfulCheck("Plus");
                // A successful Plus check older than three days no longer counts; with no login or
                // any error the tab stays hidden.
                return LicenseManager.IsRecent(checkedAt, TimeSpan.FromDays(CacheDays));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Обновляет Plus decision вне UI, чтобы ribbon показывала вкладку только авторизованным пользователям.
        /// </summary>
        public static void RefreshInBackground()
        {
            // Before Start there is no dispatcher, so a refresh would have nowhere to apply its
            // result.
            if (!_started)
                return;

            AuthService auth;
            LicenseManager licenses;
            try
            {
                auth = Host.GetService<AuthService>();
                licenses = Host.GetService<LicenseManager>();
            }
            catch (Exception)
            {
                return;
            }
            // A logged-out user is hidden immediately, without waiting for a network check.
            if (!auth.IsLoggedIn())
            {
                SetVisible(false);
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    var result = await licenses
                        .CheckAccessAsync("Plus", interactive: true, requireOnline: false)
                        .ConfigureAwait(false);
                    // Runs on a pool thread; SetVisible forwards the change to the UI dispatcher.
                    SetVisible(result.IsAuthorized);
                }
                catch (Exception)
                {
                    // Ошибка обновления оставит текущее состояние до следующей проверки.
                }
            });
        }

        /// <summary>
        /// Безопасно переключает видимость вкладки из фоновой задачи на UI-поток Revit.
        /// </summary>
        public static void SetVisible(bool visible)
        {
            // The desired state is stored even when it cannot be applied yet, so Reapply can use
            // it once the tab exists.
            _visible = visible;
            var ui = _ui;
            if (!_started || ui == null)
                return;

            if (!ui.CheckAccess())
            {
                ui.BeginInvoke(new Action(() => Apply(visible)));
                return;
            }

            Apply(visible);
        }

        private static void Apply(bool visible)
        {
            try
            {
                var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                var tab = ribbon?.Tabs.FirstOrDefault(t => t.Id == Name || t.Title == Name);
                // A missing tab is left alone here; Reapply covers a tab created later.
                if (tab == null || tab.IsVisible == visible)
                    return;

                // Hiding the active tab without switching first could leave the ribbon showing a
                // hidden tab's panels.
                if (!visible && tab.IsActive)
                {
                    // Перед скрытием активной вкладки активируем другую видимую.
                    var fallback = ribbon.Tabs.FirstOrDefault(t => t != tab && t.IsVisible && t.IsEnabled);
                    if (fallback != null)
                        fallback.IsActive = true;
                }

                tab.IsVisible = visible;
            }
            catch (Exception ex)
            {
                Log.For(nameof(PlusTab)).LogWarning(ex, "Вкладка Plus: видимость не применена");
            }
        }

    }
}
