namespace LorroFen.Core.Nonmodelable
{
    /// <summary>
    /// Ступень табличной нормы: значение по верхней границе диапазона.
    /// </summary>
    public sealed class NmStep
    {
        /// <summary>Верхняя граница диапазона.</summary>
        public double UpTo { get; set; }
        /// <summary>
        /// Value applies to quantities up to UpTo, e.g. UpTo 100 covers every amount not above 100.
        /// </summary>
        public double Value { get; set; }

        public NmStep() { }
        public NmStep(double upTo, double value)
        {
            UpTo  = upTo;
            Value = value;
        }

        /// <summary>
        /// Both fields are doubles, so the copy is independent.
        /// </summary>
        public NmStep Clone() => new NmStep(UpTo, Value);
    }
}
