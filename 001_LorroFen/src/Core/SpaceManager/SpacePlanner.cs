namespace LorroFen.Core.SpaceManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // Pure logic that turns rooms plus rules into the planned numbers, so the Revit
    // command and the unit tests share one implementation.
    public static class SpacePlanner
    {
        public static IReadOnlyList<RoomPlan> Plan(IEnumerable<RoomSnapshot> rooms,
            SpaceRuleSet ruleSet, SpaceRule defaultRule = null)
        {
            if (rooms == null)
            {
                throw new ArgumentNullException(nameof(rooms));
            }

            if (ruleSet == null)
            {
                throw new ArgumentNullException(nameof(ruleSet));
            }

            // The default rule is used only in UseDefault mode; in any other mode unmatched rooms
            // are skipped even when a default is passed.
            SpaceRule fallback = ruleSet.Fallback == FallbackMode.UseDefault ? defaultRule : null;

            List<RoomPlan> plans = new List<RoomPlan>();
            foreach (RoomSnapshot room in rooms)
            {
                // Rules are tried in list order and the first match wins, so a broad rule placed
                // early hides later ones.
                int index = ruleSet.Rules.FindIndex(rule => rule.Matches(room));

                if (index >= 0)
                {
                    plans.Add(RoomPlan.Build(room, ruleSet.Rules[index], index));
                    continue;
                }

                // Without a fallback rule this room cannot be placed.
                plans.Add(fallback != null ? RoomPlan.Build(room, fallback, -1) : RoomPlan.Skipped(room));
            }

            return plans;
        }

        // Numbers that more than one room would get. Empty results do not count,
        // since "no number" is a separate problem reported per room.
        public static IReadOnlyList<DuplicateNumber> FindDuplicateNumbers(IEnumerable<RoomPlan> plans)
        {
            // Numbers are compared ordinally, so "1a" and "1A" are different numbers. Groups with
            // more rooms come first, then by number, so the output order is stable.
            return plans
                .Where(p => !p.IsSkipped && !p.Number.IsEmpty)
                .GroupBy(p => p.Number.Value, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new DuplicateNumber(g.Key, g.ToList()))
                .ToList();
        }

        /// <summary>
        /// Without an existing Space the answer is always Create, whatever the mode.
        /// </summary>
        public static SpaceAction Decide(bool hasExistingSpace, ExistingSpaceMode mode)
        {
            if (!hasExistingSpace)
            {
                return SpaceAction.Create;
            }

            switch (mode)
            {
            case ExistingSpaceMode.Update:
                return SpaceAction.Update;
            case ExistingSpaceMode.CreateAnother:
                return SpaceAction.Create;
            default:
                // Any mode other than Update or CreateAnother leaves the existing Space untouched.
                return SpaceAction.Skip;
            }
        }
    }
}
