using System.Collections.Generic;

namespace LorroFen.Core.SpecCheck
{
    /// <summary>
    /// One problem found by the checker for a set of elements (a type group).
    /// </summary>
    public sealed class SpecIssue
    {
        public IssueKind Kind { get; set; }
        public SpecRole Role { get; set; }
        public string Parameter { get; set; } = "";
        public CheckLevel Level { get; set; }

        public string TypeKey { get; set; } = "";
        public long TypeId { get; set; }
        public string Category { get; set; } = "";
        public string Family { get; set; } = "";
        public string Type { get; set; } = "";
        public long FamilyId { get; set; }
        /// <summary>
        /// Number of elements in the checked type group, including those without the problem.
        /// </summary>
        public int TypeElementCount { get; set; }

        /// <summary>True when the data lives in the type, not in the instance.</summary>
        public bool IsTypeParameter { get; set; }

        /// <summary>True when the data is read only (driven by a formula).</summary>
        public bool IsLocked { get; set; }

        /// <summary>Elements that have the problem.</summary>
        public List<long> ElementIds { get; } = new List<long>();

        /// <summary>Human readable detail shown in the table.</summary>
        public string Detail { get; set; } = "";

        /// <summary>Suggested quantity per element (element id -> value).</summary>
        public Dictionary<long, double> QuantityFix { get; } = new Dictionary<long, double>();

        /// <summary>
        /// The measure kind shared by every element of the group, as taken from the first element.
        /// </summary>
        public QuantityMeasure Measure { get; set; }
    }
}
