using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using LorroFen.Core.Telemetry;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Показывает на кнопке «О плагине», что вышла новая версия. Проверка идёт через changelog при запуске.
    /// Ничего не качает и не блокирует: узнавшему предлагают зайти и взять свежую версию.
    /// </summary>
    public static class UpdateNotifier
    {
        // 0 — проверка ещё идёт, 1 — есть новее, 2 — обновления нет. Кнопку меняем на Idling,
        // в контексте Revit API.
        private static volatile int _state;
        private static string _latest;

        public static PushButton AboutButton { get; set; }

        public static void Start(UIControlledApplication application)
        {
            // Without an about button there is nothing to mark, so neither the check nor the
            // Idling subscription starts.
            if (AboutButton == null)
            {
                return;
            }

            application.Idling += OnIdling;
            // The changelog request runs off the Revit thread; only the state fields cross back,
            // and the button is changed later inside Idling.
            Task.Run(async () =>
            {
                try
                {
                    var info = await new ChangelogService().GetChangelogAsync().ConfigureAwait(false);
                    var latest = info?.latest_version;
                    if (latest != null && IsNewer(latest, InstalledVersion()))
                    {
                        // _latest is written before _state becomes 1, so a handler that sees 1
                        // also finds the version.
                        _latest = latest;
                        _state = 1;
                        return;
                    }
                }
                catch
                {
                    // сеть нужна только для проверки, без неё работа не страдает
                }

                // Any failure, a missing version or one not newer ends in state 2, which simply
                // unsubscribes without touching the button.
                _state = 2;
            });
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            // While the check runs the handler stays subscribed and returns on every idle tick.
            if (_state == 0)
            {
                return;
            }

            if (sender is UIApplication application)
            {
                // Unsubscribing happens once a result exists, so the button is updated at most
                // once per session.
                application.Idling -= OnIdling;
            }

            if (_state == 1 && _latest != null)
            {
                ShowUpdate(_latest);
            }
        }

        private static void ShowUpdate(string latest)
        {
            var button = AboutButton;
            if (button == null)
            {
                return;
            }

            try
            {
                button.ItemText = "О плагине\nЕсть " + latest;
                button.SetIcon("AppUpdate");
                button.ToolTip = "Доступна версия " + latest + ", у вас " + InstalledVersion()
                                 + ". Нажмите, чтобы посмотреть, что нового, и скачать установщик.";
            }
            catch
            {
                // без новой подписи кнопки работа не страдает
            }
        }

        public static string InstalledVersion()
        {
            return ClientInfo.PluginVersion;
        }

        /// <summary>Новее ли версия latest, чем installed.</summary>
        public static bool IsNewer(string latest, string installed)
        {
            return VersionUtil.IsNewer(latest, installed);
        }
    }
}
