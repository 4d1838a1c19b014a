using System;

namespace LorroFen.Core.Licensing
{
    /// <summary>
    /// Сайт запроса сброса пароля (основной или резервный) для адреса, который вводит
    /// пользователь в окне авторизации.
    ///
    /// Выбор помнится вместе с адресом: сменилась почта — запомненный выбор больше не действует.
    /// </summary>
    public sealed class PasswordResetSite
    {
        /// <summary>
        /// Only one address is held at a time; remembering a new one replaces the old choice.
        /// </summary>
        private string _email;
        private bool _fromReserve;

        public void Remember(string email, bool fromReserve)
        {
            _email = Normalize(email);
            _fromReserve = fromReserve;
        }

        /// <summary>
        /// Запомненный сайт для этого адреса; null, если для адреса ничего не запомнено.
        /// </summary>
        public bool? SiteFor(string email)
        {
            // Both sides are normalized, so case and surrounding spaces in the typed address do
            // not lose the choice.
            if (_email == null || _email != Normalize(email)) return null;
            return _fromReserve;
        }

        /// <summary>
        /// Clearing only the address is enough: the flag is never read while the address is null.
        /// </summary>
        public void Forget() => _email = null;

        /// <summary>
        /// Null becomes an empty string, so a remembered null address matches a later empty or
        /// blank one.
        /// </summary>
        private static string Normalize(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();
    }
}
