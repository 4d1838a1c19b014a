using System.Collections.Generic;

namespace LorroFen.Core.SpecCheck
{
    /// <summary>
    /// One requirement of the specification: which parameter must carry which
    /// role and how important the check is.
    /// </summary>
    public sealed class SpecRequirement
    {
        public SpecRequirement(SpecRole role, string parameter, CheckLevel level)
        {
            Role = role;
            Parameter = parameter;
            Level = level;
        }

        public SpecRole Role { get; }
        public string Parameter { get; }
        public CheckLevel Level { get; }

        /// <summary>
        /// The default requirement set built from the given parameter names.
        /// </summary>
        public static List<SpecRequirement> Defaults(string name, string unit, string quantity,
                                                     string grouping, string manufacturer, string mark)
        {
            return new List<SpecRequirement>
            {
                new SpecRequirement(SpecRole.Name, name, CheckLevel.Required),
                new SpecRequirement(SpecRole.Unit, unit, CheckLevel.Required),
                new SpecRequirement(SpecRole.Quantity, quantity, CheckLevel.Required),
                new SpecRequirement(SpecRole.Grouping, grouping, CheckLevel.Required),
                new SpecRequirement(SpecRole.Manufacturer, manufacturer, CheckLevel.Required),
                new SpecRequirement(SpecRole.Mark, mark, CheckLevel.Desired)
            };
        }
    }
}
