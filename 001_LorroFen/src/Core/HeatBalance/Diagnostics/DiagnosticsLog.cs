/*
 * Gathers diagnostic entries into one list guarded by a single lock object. Each entry holds a
 * level, category, message, room reference and optional element id. Error, Warning and Info all go
 * through Add. Readers get either a snapshot copy or a per-level count taken under the same lock,
 * so concurrent writers cannot disturb them.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.HeatBalance.Diagnostics
{
    /// <summary>Одна запись журнала диагностики расчёта.</summary>
    public sealed class DiagnosticEntry
    {
        /// <summary>
        /// Entries are immutable once built. Every value is fixed by the constructor, and the
        /// properties are get-only.
        /// </summary>
        public DiagnosticEntry(DiagnosticLevel level, string category, string message, string roomRef, long? elementId)
        {
            Level = level;
            Category = category;
            Message = message;
            RoomRef = roomRef;
            ElementId = elementId;
        }

        public DiagnosticLevel Level { get; }
        public string Category { get; }
        public string Message { get; }
        public string RoomRef { get; }
        public long? ElementId { get; }
    }

    /// <summary>
    /// Журнал диагностики прогона. Пишется из параллельного расчёта помещений, поэтому
    /// все обращения идут под замком.
    /// </summary>
    public sealed class DiagnosticsLog
    {
        /// <summary>
        /// The one lock object for every read and write of _entries.
        /// </summary>
        private readonly object _sync = new object();
        private readonly List<DiagnosticEntry> _entries = new List<DiagnosticEntry>();

        public void Error(string category, string message, string roomRef, long? elementId)
            => Add(DiagnosticLevel.Error, category, message, roomRef, elementId);

        public void Warning(string category, string message, string roomRef, long? elementId)
            => Add(DiagnosticLevel.Warning, category, message, roomRef, elementId);

        public void Info(string category, string message, string roomRef, long? elementId)
            => Add(DiagnosticLevel.Info, category, message, roomRef, elementId);

        private void Add(DiagnosticLevel level, string category, string message, string roomRef, long? elementId)
        {
            lock (_sync)
                _entries.Add(new DiagnosticEntry(level, category, message, roomRef, elementId));
        }

        /// <summary>Копия записей в порядке поступления.</summary>
        public IReadOnlyList<DiagnosticEntry> Entries
        {
            // ToList copies the list while the lock is held. A caller can iterate the copy while
            // other threads keep logging, and entries added later do not appear in it.
            get { lock (_sync) return _entries.ToList(); }
        }

        public int Count(DiagnosticLevel level)
        {
            // Counts inside the lock. Example: two warnings and one error logged gives
            // Count(Warning) = 2.
            lock (_sync) return _entries.Count(e => e.Level == level);
        }
    }
}
