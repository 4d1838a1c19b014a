/*
 * Collects the outcome of creating elevations: each skipped room or face as an entry with its
 * reference, reason and message, free-text warnings, and four counters. The counters are plain
 * settable values; AddSkip only appends an entry and does not change RoomsSkipped, so callers keep
 * the counts themselves.
 */
using System.Collections.Generic;

namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>Запись о пропущенном помещении или грани с причиной.</summary>
    public sealed class ElevationReportEntry
    {
        /// <summary>
        /// Empty strings by default, so a new entry carries no null text.
        /// </summary>
        public string RoomRef { get; set; } = string.Empty;
        public SkipReason Reason { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Итог создания разверток: кого пропустили и почему + предупреждения.
    /// </summary>
    public sealed class ElevationReport
    {
        public List<ElevationReportEntry> Skipped { get; } = new List<ElevationReportEntry>();
        public List<string> Warnings { get; } = new List<string>();
        public int RoomsProcessed { get; set; }
        public int RoomsSkipped { get; set; }
        public int ViewsCreated { get; set; }
        public int ViewsPlacedOnSheet { get; set; }

        public void AddSkip(string roomRef, SkipReason reason, string message)
        {
            Skipped.Add(new ElevationReportEntry { RoomRef = roomRef, Reason = reason, Message = message });
        }

        public void AddWarning(string message) => Warnings.Add(message);
    }
}
