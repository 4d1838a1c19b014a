/*
 * Plain data carriers that pass room, level and space data, and the outcome of space create and
 * delete runs, between the caller and whatever reads them. Most types take every value in the
 * constructor and expose it read-only. The two result types instead carry settable counters and
 * get-only lists that callers fill as they go. BusyElements tallies elements that could not be
 * processed, grouped by reason text, and can render that tally as text.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.SpaceManager;

namespace LorroFen.Services.HeatLoss.SpaceManager
{
    public sealed class SourceModelInfo
    {
        public SourceModelInfo(long linkInstanceId, string name)
        {
            LinkInstanceId = linkInstanceId;
            Name = name;
        }

        public long LinkInstanceId { get; }
        public string Name { get; }

        /// <summary>
        /// A link instance id of zero is what makes IsCurrent true; any other id, negative ones
        /// included, makes it false.
        /// </summary>
        public bool IsCurrent => LinkInstanceId == 0;

        /// <summary>
        /// Returning Name means any list or text formatting of the object shows the name, not the
        /// type name.
        /// </summary>
        public override string ToString() => Name;
    }

    public sealed class SpaceLevelInfo
    {
        public SpaceLevelInfo(long id, string name, double elevationFeet)
        {
            Id = id;
            Name = name;
            ElevationFeet = elevationFeet;
        }

        public long Id { get; }
        public string Name { get; }
        public double ElevationFeet { get; }

        public override string ToString() => Name;
    }

    public sealed class SourceRoomsData
    {
        /// <summary>
        /// The collections are stored as passed, not copied, so later changes to them by the caller
        /// show through these properties.
        /// </summary>
        public SourceRoomsData(IReadOnlyList<RoomSnapshot> rooms,
                               IReadOnlyList<SpaceLevelInfo> levels,
                               ISet<long> roomsWithSpace)
        {
            Rooms = rooms;
            Levels = levels;
            RoomsWithSpace = roomsWithSpace;
        }

        public IReadOnlyList<RoomSnapshot> Rooms { get; }
        public IReadOnlyList<SpaceLevelInfo> Levels { get; }
        public ISet<long> RoomsWithSpace { get; }
    }

    public sealed class SpacesData
    {
        public SpacesData(IReadOnlyList<SpaceSnapshot> spaces, IReadOnlyList<SpaceLevelInfo> levels,
                          IReadOnlyList<string> parameterNames, IReadOnlyList<string> writableParameterNames)
        {
            Spaces = spaces;
            Levels = levels;
            ParameterNames = parameterNames;
            WritableParameterNames = writableParameterNames;
        }

        public IReadOnlyList<SpaceSnapshot> Spaces { get; }
        public IReadOnlyList<SpaceLevelInfo> Levels { get; }
        public IReadOnlyList<string> ParameterNames { get; }
        public IReadOnlyList<string> WritableParameterNames { get; }
    }

    public sealed class SpaceCreateItem
    {
        public SpaceCreateItem(long roomId, long targetLevelId, string number, string name,
                               IReadOnlyList<KeyValuePair<string, string>> parameters)
        {
            RoomId = roomId;
            TargetLevelId = targetLevelId;
            Number = number;
            Name = name;
            Parameters = parameters;
        }

        public long RoomId { get; }

        public long TargetLevelId { get; }

        public string Number { get; }
        public string Name { get; }
        public IReadOnlyList<KeyValuePair<string, string>> Parameters { get; }
    }

    public sealed class ParameterWriteIssue
    {
        public ParameterWriteIssue(string parameterName, string reason, int count)
        {
            ParameterName = parameterName;
            Reason = reason;
            Count = count;
        }

        public string ParameterName { get; }
        public string Reason { get; }
        public int Count { get; }
    }

    public sealed class UnboundedSpace
    {
        public UnboundedSpace(long spaceId, string levelName, string number, string name)
        {
            SpaceId = spaceId;
            LevelName = levelName;
            Number = number;
            Name = name;
        }

        public long SpaceId { get; }
        public string LevelName { get; }
        public string Number { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Counters start at zero and are set by the caller. The lists and Busy are created once and
    /// have no setter, so they are never null and callers add to them rather than replace them.
    /// </summary>
    public sealed class SpaceCreateResult
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public List<UnboundedSpace> Unbounded { get; } = new List<UnboundedSpace>();
        public List<ParameterWriteIssue> ParameterIssues { get; } = new List<ParameterWriteIssue>();
        public BusyElements Busy { get; } = new BusyElements();
    }

    public sealed class SpaceDeleteResult
    {
        public int Deleted { get; set; }
        public BusyElements Busy { get; } = new BusyElements();
    }

    /// <summary>
    /// Zählt Elemente, die nicht bearbeitet werden konnten, gruppiert nach Grund.
    /// </summary>
    public sealed class BusyElements
    {
        /// <summary>
        /// Uses the default string comparer, so reasons that differ only in letter case are counted
        /// as separate entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> _byReason
            = new System.Collections.Generic.Dictionary<string, int>();

        public int Count { get; private set; }

        /// <summary>
        /// Sorted by count descending, ties by reason text ascending; for {"A":1,"B":3,"C":3} the
        /// order is B, C, A. The sort runs again on each enumeration.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> ByReason
            => _byReason.OrderByDescending(p => p.Value).ThenBy(p => p.Key);

        public void Add(string reason)
        {
            // A new reason starts at 1, a known one goes from n to n+1. A null reason makes the
            // dictionary throw before Count changes.
            _byReason[reason] = _byReason.TryGetValue(reason, out int n) ? n + 1 : 1;
            // Count rises by one per call, so it always equals the sum of all per-reason values.
            Count++;
        }

        /// <summary>
        /// One "reason (count)" line per reason in ByReason order, e.g. "B (3)\nC (3)\nA (1)"; with
        /// no entries the result is an empty string.
        /// </summary>
        public string Describe()
            => string.Join("\n", ByReason.Select(p => $"{p.Key} ({p.Value})"));
    }
}
