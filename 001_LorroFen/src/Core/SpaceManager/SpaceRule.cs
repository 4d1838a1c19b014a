namespace LorroFen.Core.SpaceManager
{
    using System.Collections.Generic;
    using System.Linq;

    // One extra parameter to write, filled with its own template like the
    // number or the name.
    public sealed class ParameterMapping
    {
        public string TargetParameter { get; set; } = string.Empty;
        public string Template { get; set; } = string.Empty;

        public ParameterMapping Clone()
        {
            return new ParameterMapping { TargetParameter = this.TargetParameter, Template = this.Template };
        }
    }

    // One category of rooms: when the condition matches, the number, the name and
    // the extra parameters are taken from the templates.
    public sealed class SpaceRule
    {
        // Category name, shown in the list.
        public string Name { get; set; } = string.Empty;

        // Null condition matches every room, so a single-rule set is still valid.
        public RuleCondition Condition { get; set; }

        /// <summary>
        /// Takes any ParameterSnapshot, so a room snapshot can be passed directly.
        /// </summary>
        public bool Matches(ParameterSnapshot room)
        {
            return this.Condition == null || this.Condition.Matches(room);
        }

        /// <summary>
        /// Builds a single rule that copies two room parameters as they are, with no condition, so
        /// it matches every room.
        /// </summary>
        public static SpaceRule FromParameters(string numberParameter, string nameParameter)
        {
            return new SpaceRule
            {
                Name = "Обычный",
                NumberTemplate = ValueTemplate.ForParameter(numberParameter),
                NameTemplate = ValueTemplate.ForParameter(nameParameter),
            };
        }

        /// <summary>
        /// Lists the room parameters the rule reads, so they can be requested up front. {Правило}
        /// is left out because the rule supplies it, and names that differ only in case are kept
        /// once.
        /// </summary>
        public IReadOnlyList<string> GetReferencedParameters()
        {
            List<string> used = new List<string>();
            if (this.Condition != null && !string.IsNullOrWhiteSpace(this.Condition.ParameterName))
            {
                used.Add(this.Condition.ParameterName.Trim());
            }

            // Each "{A|B}" token adds every alternative, not just the first.
            foreach (string template in new[] { NumberTemplate, NameTemplate }
                .Concat(Parameters.Select(p => p.Template)))
            {
                used.AddRange(ValueTemplate.GetReferencedNames(template));
            }

            return used
                .Where(name => !string.Equals(name, ValueTemplate.RuleNameToken,
                    System.StringComparison.OrdinalIgnoreCase))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Deep copy: the condition and each mapping are cloned, so editing the copy leaves the
        /// original unchanged.
        /// </summary>
        public SpaceRule Clone()
        {
            return new SpaceRule
            {
                Name = Name,
                Condition = Condition?.Clone(),
                NumberTemplate = this.NumberTemplate,
                NameTemplate = this.NameTemplate,
                Parameters = Parameters.Select(p => p.Clone()).ToList(),
            };
        }
        public string NumberTemplate { get; set; } = string.Empty;
        public string NameTemplate { get; set; } = string.Empty;
        public List<ParameterMapping> Parameters { get; set; } = new List<ParameterMapping>();
    }

    // An ordered list of rules; the first rule that matches a room wins.
    public sealed class SpaceRuleSet
    {
        // What happens to a room when none of the rules match it.
        public FallbackMode Fallback { get; set; }

        /// <summary>
        /// Rules are cloned one by one, so an edited copy of a preset does not change the preset
        /// itself.
        /// </summary>
        public SpaceRuleSet Clone()
        {
            return new SpaceRuleSet
            {
                Name = Name,
                Rules = Rules.Select(r => r.Clone()).ToList(),
                Fallback = Fallback,
            };
        }

        public string Name { get; set; } = string.Empty;
        public List<SpaceRule> Rules { get; set; } = new List<SpaceRule>();
    }
}
