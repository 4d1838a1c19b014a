using System;

namespace LorroFen.Core.Licensing
{
    /// <summary>
    /// Окно аварийного доступа. Зашито в клиент, а не в лицензию: оно не зависит от
    /// серверного кэша лицензий.
    /// </summary>
    public static class EmergencyAccess
    {
        /// <summary>
        /// Fixed offset with no daylight rule, so the cutoff instant does not depend on the local
        /// time zone.
        /// </summary>
        public static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);

        /// <summary>Первый момент, когда окно уже закрыто.</summary>
        public static readonly DateTimeOffset Until = new DateTimeOffset(2026, 10, 26, 0, 0, 0, MoscowOffset);

        /// <summary>
        /// Strict comparison: at exactly the cutoff instant the window is already closed.
        /// </summary>
        public static bool IsActive(DateTimeOffset now) => now < Until;

        /// <summary>Остаток окна; нуль вне окна.</summary>
        public static TimeSpan TimeLeft(DateTimeOffset now) => IsActive(now) ? Until - now : TimeSpan.Zero;

        /// <summary>Конечная дата окна для показа — последний день окна, а не первый после него.</summary>
        public static string LastDayText => Until.AddDays(-1).ToString("dd.MM.yyyy");
    }
}
