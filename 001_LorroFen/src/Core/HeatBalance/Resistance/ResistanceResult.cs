using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Resistance
{
    /// <summary>Разрешённое сопротивление теплопередаче типа ограждения и откуда оно взято.</summary>
    public sealed class ResistanceResult
    {
        /// <summary>
        /// Set once here and read-only afterwards. ValueM2KW can be 0 when it came from
        /// DefaultValue with no default for the kind.
        /// </summary>
        public ResistanceResult(double valueM2KW, ResistanceSource source, string note)
        {
            ValueM2KW = valueM2KW;
            Source = source;
            Note = note;
        }

        public double ValueM2KW { get; }
        public ResistanceSource Source { get; }
        public string Note { get; }
    }
}
