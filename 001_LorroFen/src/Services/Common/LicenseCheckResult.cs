using LorroFen.Core.Licensing;
using System;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Результат проверки доступа.
    /// </summary>
    public class LicenseCheckResult
    {
        /// <summary>
        /// Доступ разрешён (пользователь имеет активную подписку на продукт).
        /// </summary>
        public bool IsAuthorized { get; set; }

        /// <summary>
        /// Сообщение об ошибке (null, если доступ разрешён).
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Доступ разрешён в рамках офлайн-периода.
        /// </summary>
        public bool IsOfflineGracePeriod { get; set; }

        /// <summary>
        /// Сколько времени осталось до завершения grace period.
        /// </summary>
        public TimeSpan OfflineTimeLeft { get; set; }

        /// <summary>
        /// Требуется согласие пользователя с документом.
        /// </summary>
        public bool ConsentRequired => Consent != null;

        /// <summary>
        /// Документ, с которым нужно согласиться.
        /// </summary>
        public ConsentInfo Consent { get; set; }
    }
}
