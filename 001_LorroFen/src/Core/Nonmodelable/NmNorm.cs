namespace LorroFen.Core.Nonmodelable
{
    /// <summary>
    /// Норма: величина по области действия и основе.
    /// </summary>
    public sealed class NmNorm
    {
        public NmWhere Target { get; set; }
        public NmBase Base { get; set; }
        public NmNormKind Kind { get; set; }
        /// <summary>Постоянная величина — для kind = Constant.</summary>
        public double Value { get; set; }

        public NmNorm() { }
        /// <summary>
        /// Kind defaults to Constant, so the three-argument form builds a fixed-value norm.
        /// </summary>
        public NmNorm(NmWhere target, NmBase @base, double value, NmNormKind kind = NmNormKind.Constant)
        {
            Target = target;
            Base   = @base;
            Value  = value;
            Kind   = kind;
        }

        /// <summary>
        /// All fields are value types, so this copy is fully independent.
        /// </summary>
        public NmNorm Clone() => new NmNorm(Target, Base, Value, Kind);
    }
}
