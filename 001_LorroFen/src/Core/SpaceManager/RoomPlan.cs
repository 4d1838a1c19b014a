namespace LorroFen.Core.SpaceManager
{
    using System.Collections.Generic;
    using System.Linq;

    // The outcome for one room: the rule it matched, if any, and the number,
    // name and extra parameter values that rule produced for it.
    public sealed class RoomPlan
    {
        /// <summary>
        /// Shared result for skipped rooms: no text and no missing tokens, so a skipped plan never
        /// reports a warning from its values.
        /// </summary>
        static readonly TemplateResult Empty = new TemplateResult(string.Empty, new string[0]);

        private RoomPlan(RoomSnapshot room, SpaceRule rule, int ruleIndex,
            TemplateResult number, TemplateResult name, IReadOnlyList<PlannedParameter> parameters)
        {
            this.Room = room;
            this.Rule = rule;
            this.RuleIndex = ruleIndex;
            this.Number = number;
            this.Name = name;
            this.Parameters = parameters;
        }

        public RoomSnapshot Room { get; }
        public SpaceRule Rule { get; }
        // Index of the matching rule in the list, or -1 when none matched and
        // the fallback rule is in use.
        public int RuleIndex { get; }

        /// <summary>
        /// A skipped room has no rule, so its number, name and parameters are all empty.
        /// </summary>
        public bool IsSkipped
        {
            get { return this.Rule == null; }
        }

        // True when the rule set matched nothing and the default rule supplied
        // the values.
        public bool IsFallback
        {
            get { return this.RuleIndex < 0; }
        }

        public TemplateResult Number { get; }
        public TemplateResult Name { get; }
        public IReadOnlyList<PlannedParameter> Parameters { get; }

        public bool HasWarnings
        {
            get
            {
                if (this.IsSkipped)
                {
                    return false;
                }

                // An empty number is a warning even with no missing tokens, since a Space cannot
                // be numbered from it; an empty name alone is not.
                return this.Number.IsEmpty || this.Number.HasMissing || this.Name.HasMissing ||
                    this.Parameters.Any(p => p.Value.HasMissing);
            }
        }

        internal static RoomPlan Skipped(RoomSnapshot room)
        {
            // RuleIndex is -1 here too, so IsFallback is also true for a skipped plan; check
            // IsSkipped first.
            return new RoomPlan(room, null, -1, RoomPlan.Empty, RoomPlan.Empty,
                System.Array.Empty<PlannedParameter>());
        }

        internal static RoomPlan Build(RoomSnapshot room, SpaceRule rule, int ruleIndex)
        {
            // Room values win over {Правило}, so a room parameter with that name and a value hides
            // the rule name.
            System.Func<string, string> lookup = name =>
            {
                string value = room.GetValue(name);
                if (value != null)
                {
                    return value;
                }

                // {Правило} is filled in by us, not taken from the element.
                return string.Equals(name, ValueTemplate.RuleNameToken,
                    System.StringComparison.OrdinalIgnoreCase) ? rule.Name : null;
            };

            // Mappings with a blank target are dropped; the target is trimmed but the template is
            // rendered as written.
            List<PlannedParameter> parameters = rule.Parameters
                .Where(p => !string.IsNullOrWhiteSpace(p.TargetParameter))
                .Select(p => new PlannedParameter(p.TargetParameter.Trim(),
                    ValueTemplate.Render(p.Template, lookup)))
                .ToList();

            // Number, name and parameters all use the same lookup, so {Правило} works in any of
            // them.
            return new RoomPlan(room, rule, ruleIndex,
                ValueTemplate.Render(rule.NumberTemplate, lookup),
                ValueTemplate.Render(rule.NameTemplate, lookup),
                parameters);
        }
    }

    // Two or more rooms that would produce the same Space number, reported so
    // the user is warned.
    public sealed class DuplicateNumber
    {
        public DuplicateNumber(string number, IReadOnlyList<RoomPlan> plans)
        {
            this.Number = number;
            this.Plans = plans;
        }

        public string Number { get; }
        public IReadOnlyList<RoomPlan> Plans { get; }
    }
}
