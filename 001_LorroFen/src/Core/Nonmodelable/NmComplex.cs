/*
 * Describes a system complex: an id, an enabled flag, a kind, a name, a maker and its selection
 * rule. Clone copies these under an id the caller supplies.
 */
namespace LorroFen.Core.Nonmodelable
{
    /// <summary>
    /// Комплекс систем — родительская запись с правилом.
    /// </summary>
    public sealed class NmComplex
    {
        public string Id { get; set; } = NmIds.New();
        public bool Enabled { get; set; } = true;
        public NmComplexKind Kind { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Maker { get; set; } = string.Empty;
        /// <summary>Правило комплекса.</summary>
        public NmRule Rule { get; set; } = new NmRule();

        /// <summary>
        /// Rule.Clone builds a new condition list of cloned conditions, so editing the copy's rule
        /// or conditions leaves this complex's rule unchanged.
        /// </summary>
        public NmComplex Clone(string id) => new NmComplex
        {
            Id = id,
            Kind = Kind,
            Enabled = Enabled,
            Name = Name,
            Maker = Maker,
            Rule = Rule.Clone()
        };
    }
}
