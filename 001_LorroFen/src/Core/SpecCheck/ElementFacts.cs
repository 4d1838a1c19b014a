using System.Collections.Generic;

namespace LorroFen.Core.SpecCheck
{
    /// <summary>
    /// One parameter value read from one element or type.
    /// </summary>
    public sealed class ParamFact
    {
        public ParamPlace Place { get; set; }
        public bool ReadOnly { get; set; }
        public string Text { get; set; }
        public double? Number { get; set; }

        /// <summary>
        /// A numeric value counts as filled even when its text is blank.
        /// </summary>
        public bool IsEmpty => Number == null && string.IsNullOrWhiteSpace(Text);

        /// <summary>
        /// A new instance is made on every read, so callers can never share or change a common
        /// missing marker.
        /// </summary>
        public static ParamFact Missing => new ParamFact { Place = ParamPlace.Missing };
    }

    /// <summary>
    /// One element with its type identity and the
    /// specification-relevant parameters.
    /// </summary>
    public sealed class ElementFacts
    {
        public long Id { get; set; }
        public string TypeKey { get; set; } = "";
        public long TypeId { get; set; }
        public string Category { get; set; } = "";
        public string Family { get; set; } = "";
        public string Type { get; set; } = "";
        public long FamilyId { get; set; }

        /// <summary>True for curve based elements (walls, pipes).</summary>
        public bool IsCurve { get; set; }
        public double? LengthM { get; set; }
        public double? AreaM2 { get; set; }

        public Dictionary<SpecRole, ParamFact> Params { get; } = new Dictionary<SpecRole, ParamFact>();

        /// <summary>
        /// A role with no entry reads as Missing rather than null.
        /// </summary>
        public ParamFact Param(SpecRole role)
            => Params.TryGetValue(role, out var p) ? p : ParamFact.Missing;
    }
}
