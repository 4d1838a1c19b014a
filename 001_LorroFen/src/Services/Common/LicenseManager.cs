using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using LorroFen.Commands;
using LorroFen.Core.Licensing;
using LorroFen.Services.Common.Logging;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Проверка лицензии модуля на сервере. Доступ даёт только ответ сервера «authorized»; без ответа
    /// сервера (нет сети, 5xx) доступ не даётся — ни по кэшу, ни по дате. После успешной проверки
    /// пишется license_cache_&lt;модуль&gt;.dat со временем проверки: его читают вкладка Plus и окно аккаунта.
    /// UI-поток не нужен: LicenseGuard ждёт результат, блокируя UI-поток.
    /// </summary>
    public class LicenseManager
    {
        private const string CachePrefix = "license_cache_";
        private const string CacheExtension = ".dat";

        private readonly AuthService _auth;
        private readonly ApiClient _api;

        // Отказы сервера по модулям: повторный неинтерактивный запрос не ходит на сервер, пока
        // ClearDenials не сброшен (вход, личный кабинет, согласие).
        private readonly ConcurrentDictionary<string, LicenseCheckResult> _denials =
            new ConcurrentDictionary<string, LicenseCheckResult>(StringComparer.Ordinal);

        public LicenseManager(AuthService auth, ApiClient api)
        {
            _auth = auth;
            _api = api;
        }

        /// <summary>
        /// Действует ли аварийное окно <see cref="EmergencyAccess"/> (для показа в окне аккаунта).
        /// </summary>
        public static bool IsEmergencyAccessActive => EmergencyAccess.IsActive(DateTimeOffset.Now);

        /// <param name="interactive">true — пользователь ждёт свежий ответ: запомненный отказ не используется.</param>
        /// <param name="requireOnline">Нужен ответ сервера. Офлайн-допуска нет, поэтому без ответа
        /// сервера отказ при любом значении.</param>
        public async Task<LicenseCheckResult> CheckAccessAsync(string module, bool interactive, bool requireOnline)
        {
            var token = _auth.GetToken();
            if (string.IsNullOrEmpty(token))
                return new LicenseCheckResult { ErrorMessage = "Войдите в аккаунт LorroFen." };

            if (!interactive && _denials.TryGetValue(module, out var denied))
                return denied;

            var response = await _api.PostAsync<LicenseCheckResponse>("/license/check", new
            {
                token = token,
                module = module,
                machine_hash = HardwareInfoHelper.GetMachineHash(),
                machine_name = HardwareInfoHelper.GetMachineName(),
            }).ConfigureAwait(false);

            if (response.Success && response.Data.authorized)
            {
                WriteLastSuccessfulCheck(module);
                _denials.TryRemove(module, out _);
                return new LicenseCheckResult { IsAuthorized = true };
            }

            // Согласие не запоминается как отказ: после согласия проверка снова идёт на сервер.
            if (PersonalData.IsConsentRequired(response.StatusCode, response.ErrorMessage))
            {
                return new LicenseCheckResult
                {
                    ErrorMessage = "Нужно согласие на обработку персональных данных в актуальной редакции.",
                    Consent = response.Data ?? new ConsentInfo { consent_required = true },
                };
            }

            if (response.StatusCode == 0 || response.StatusCode >= 500)
            {
                return new LicenseCheckResult
                {
                    ErrorMessage = "Нет связи с сервером лицензий, доступ к модулю «" + module + "» не проверен.\n\n"
                                   + response.ErrorMessage,
                };
            }

            var result = new LicenseCheckResult { ErrorMessage = response.ErrorMessage };
            _denials[module] = result;
            return result;
        }

        public void ClearDenials() => _denials.Clear();

        /// <summary>Проверяет все модули в фоне при запуске, чтобы первая команда не ждала сервер.</summary>
        public void WarmUpInBackground()
        {
            Task.Run(async () =>
            {
                if (!_auth.IsLoggedIn())
                    return;

                foreach (var module in LicenseModules.All)
                {
                    try
                    {
                        await CheckAccessAsync(module, interactive: true, requireOnline: true).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Log.For("QuickLicense").LogWarning(e, "Предварительная проверка {Module} не удалась", module);
                    }
                }
            });
        }

        /// <summary>Забывает отказы и удаляет файлы успешных проверок (выход из аккаунта).</summary>
        public void ResetCache()
        {
            _denials.Clear();
            foreach (var file in Directory.GetFiles(HardwareInfoHelper.AppDataDir(), CachePrefix + "*" + CacheExtension))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Local time of the module's last successful server check; DateTime.MinValue if there was
        /// none or the file is unreadable. The name is the one in license_cache_&lt;name&gt;.dat.
        /// </summary>
        public static DateTime GetLastSuccessfulCheck(string module)
        {
            try
            {
                var path = CachePath(module);
                if (!File.Exists(path))
                    return DateTime.MinValue;

                return DateTime.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    .ToLocalTime();
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>A time in the future is not recent: it did not come from a real check.</summary>
        public static bool IsRecent(DateTime checkedAt, TimeSpan maxAge)
        {
            if (checkedAt == DateTime.MinValue)
                return false;

            var age = DateTime.Now - checkedAt;
            return age >= TimeSpan.Zero && age < maxAge;
        }

        private static void WriteLastSuccessfulCheck(string module)
        {
            File.WriteAllText(CachePath(module), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        private static string CachePath(string module) =>
            Path.Combine(HardwareInfoHelper.AppDataDir(), CachePrefix + module + CacheExtension);
    }

    /// <summary>Ответ /license/check; при отказе по согласию несёт версию и ссылки согласия.</summary>
    public class LicenseCheckResponse : ConsentInfo
    {
        public bool authorized { get; set; }
    }
}
