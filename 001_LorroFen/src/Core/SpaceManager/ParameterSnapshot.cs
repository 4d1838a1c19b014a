/*
 * Holds detached copies of element parameter values and the selection logic that picks spaces for
 * deletion from them. ParameterSnapshot stores an element id, a level id and a case-insensitive
 * name-to-value map. SpaceSnapshot adds placement and area. SpaceDeletionFilter.Select narrows
 * snapshots by level first and then by mode, and the ByCondition mode asks a RuleCondition to test
 * one parameter value. StatsByLevel counts total, unplaced and unbounded spaces per level, and the
 * results depend only on the snapshots passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.SpaceManager
{
    /// <summary>
    /// Read-only copy of one element's parameter values.
    /// Decisions of the module are made against a list of snapshots, not against
    /// the live document.
    /// </summary>
    public abstract class ParameterSnapshot
    {
        /// <summary>
        /// Keys compare ordinally ignoring case, so lookups for "Name" and "NAME" reach the same
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> _values;

        protected ParameterSnapshot(long id, long levelId,
                                    IEnumerable<KeyValuePair<string, string>> values)
        {
            Id = id;
            LevelId = levelId;
            _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null sequence leaves the map empty, so every GetValue call on this snapshot
            // returns null.
            if (values == null) return;
            foreach (var pair in values)
            {
                // Pairs with a null or empty name are dropped without an error.
                if (string.IsNullOrEmpty(pair.Key)) continue;
                // When names differ only in case, the first pair wins: ("Name","A") followed by
                // ("NAME","B") keeps "A". Null values are stored as empty strings, so GetValue
                // returns null only for absent names.
                if (!_values.ContainsKey(pair.Key))
                    _values[pair.Key] = pair.Value ?? string.Empty;
            }
        }

        public long Id { get; }
        public long LevelId { get; }

        public IEnumerable<string> ParameterNames => _values.Keys;

        /// <summary>Null when the element does not have the named parameter.</summary>
        public string GetValue(string parameterName)
        {
            // A null name returns null here because Dictionary.TryGetValue would throw on a null
            // key.
            return parameterName != null && _values.TryGetValue(parameterName, out var v) ? v : null;
        }

        public static IReadOnlyList<string> CollectParameterNames(IEnumerable<ParameterSnapshot> items)
        {
            // Merges names across all snapshots and removes case-insensitive duplicates, keeping
            // the first spelling met. It then sorts them with the current culture, ignoring case,
            // for display. A null items argument throws from SelectMany.
            return items.SelectMany(i => i.ParameterNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    public sealed class RoomSnapshot : ParameterSnapshot
    {
        public RoomSnapshot(long id, long levelId,
                            IEnumerable<KeyValuePair<string, string>> values)
            : base(id, levelId, values) { }
    }

    /// <summary>
    /// Snapshot of one space with its placement state and area.
    /// </summary>
    public sealed class SpaceSnapshot : ParameterSnapshot
    {
        /// <summary>
        /// Area is stored as given. A placed space with zero or negative area is unbounded, and an
        /// unplaced space is a problem whatever its area.
        /// </summary>
        public SpaceSnapshot(long id, long levelId, bool isPlaced, double area,
                             IEnumerable<KeyValuePair<string, string>> values)
            : base(id, levelId, values)
        {
            IsPlaced = isPlaced;
            Area = area;
        }

        public bool IsPlaced { get; }

        /// <summary>Internal units of area (square feet).</summary>
        public double Area { get; }

        /// <summary>Placed, but with zero area.</summary>
        public bool IsUnbounded => IsPlaced && Area <= 0;

        /// <summary>What the "delete the problematic" mode covers: unplaced or unbounded.</summary>
        public bool IsProblem => !IsPlaced || Area <= 0;
    }

    /// <summary>
    /// One condition of the deletion rule.
    /// </summary>
    public sealed class RuleCondition
    {
        public string ParameterName { get; set; } = string.Empty;

        public ConditionOperator Operator { get; set; }

        public string Value { get; set; } = string.Empty;

        public static bool NeedsValue(ConditionOperator op)
        {
            // Only IsFilled and IsEmpty ignore Value. Every other operator, including ones Matches
            // does not handle, is reported as needing a value.
            return op != ConditionOperator.IsFilled && op != ConditionOperator.IsEmpty;
        }

        public bool Matches(ParameterSnapshot element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));

            // Both sides are trimmed and an absent parameter reads as empty. So IsEmpty matches
            // both a missing and a blank parameter, and NotEqualsTo "X" matches an element that
            // lacks the parameter.
            string actual = (element.GetValue(ParameterName) ?? string.Empty).Trim();
            string expected = (Value ?? string.Empty).Trim();

            switch (Operator)
            {
                case ConditionOperator.IsFilled:
                    return actual.Length > 0;
                case ConditionOperator.IsEmpty:
                    return actual.Length == 0;
                case ConditionOperator.EqualsTo:
                    return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotEqualsTo:
                    return !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.Contains:
                    // An empty expected string is found at index 0, so Contains with a blank Value
                    // matches every element, and StartsWith behaves the same way.
                    return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case ConditionOperator.StartsWith:
                    return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                default:
                    // Operators not listed above match no element.
                    return false;
            }
        }

        /// <summary>
        /// Copies all three settable properties, so later edits to the copy leave the original
        /// untouched.
        /// </summary>
        public RuleCondition Clone() => new RuleCondition
        {
            ParameterName = ParameterName,
            Operator = Operator,
            Value = Value
        };
    }

    public sealed class LevelSpaceStats
    {
        public LevelSpaceStats(long levelId, int total, int unplaced, int unbounded)
        {
            LevelId = levelId;
            Total = total;
            Unplaced = unplaced;
            Unbounded = unbounded;
        }

        public long LevelId { get; }
        public int Total { get; }
        public int Unplaced { get; }
        public int Unbounded { get; }
    }

    /// <summary>
    /// Pure selection logic of the deletion tool, kept away from the Revit API so it can
    /// be unit-tested without a document.
    /// </summary>
    public static class SpaceDeletionFilter
    {
        /// <summary>
        /// The level filter runs before the mode filter, and spaces whose LevelId is not in
        /// levelIds are never returned, so an empty levelIds gives an empty result. Example: with
        /// levels {10} and mode Problem, an unplaced space on level 10 is kept, while a placed
        /// space with positive area on level 10 or any space on level 20 is dropped.
        /// </summary>
        public static IReadOnlyList<SpaceSnapshot> Select(IEnumerable<SpaceSnapshot> spaces,
                                                          ICollection<long> levelIds,
                                                          SpaceDeletionMode mode,
                                                          RuleCondition condition = null)
        {
            if (spaces == null) throw new ArgumentNullException(nameof(spaces));
            if (levelIds == null) throw new ArgumentNullException(nameof(levelIds));
            if (mode == SpaceDeletionMode.ByCondition)
            {
                // ByCondition without a parameter name returns nothing instead of comparing every
                // space against an empty name. This check also guarantees that condition is
                // non-null inside the lambda below.
                if (condition == null || string.IsNullOrWhiteSpace(condition.ParameterName))
                    return Array.Empty<SpaceSnapshot>();
            }

            // ToList runs the query once, so the caller gets a fixed list and levelIds is read
            // only during this call.
            return spaces
                .Where(s => levelIds.Contains(s.LevelId))
                .Where(s =>
                {
                    switch (mode)
                    {
                        case SpaceDeletionMode.All:
                            return true;
                        case SpaceDeletionMode.Problem:
                            return s.IsProblem;
                        case SpaceDeletionMode.ByCondition:
                            return condition.Matches(s);
                        default:
                            // Modes not listed above select nothing.
                            return false;
                    }
                })
                .ToList();
        }

        /// <summary>Total, unplaced and unbounded counts per level, for the UI levels grid.</summary>
        public static IReadOnlyDictionary<long, LevelSpaceStats> StatsByLevel(
            IEnumerable<SpaceSnapshot> spaces)
        {
            // Levels without spaces get no entry. An unplaced space counts in Unplaced and a
            // placed space with zero area counts in Unbounded, so the two counts never overlap. A
            // null spaces argument throws from GroupBy.
            return spaces.GroupBy(s => s.LevelId).ToDictionary(
                g => g.Key,
                g => new LevelSpaceStats(g.Key,
                                         g.Count(),
                                         g.Count(s => !s.IsPlaced),
                                         g.Count(s => s.IsUnbounded)));
        }
    }

    /// <summary>
    /// Pairs a parameter name with a TemplateResult value, storing both exactly as given.
    /// </summary>
    public sealed class PlannedParameter
    {
        public PlannedParameter(string parameterName, TemplateResult value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }
        public TemplateResult Value { get; }
    }
}
