namespace LorroFen.Models.MEP
{
    /// <summary>
    /// Qué datos hay calculados en un sistema.
    /// </summary>
    public enum SystemCalcLevel
    {
        /// <summary>
        /// The values are bit flags, so several levels can be combined with OR.
        /// </summary>
        None = 0,
        Flow = 1,
        Volume = 2,
        Performance = 4,
        /// <summary>
        /// All is -1 so every bit is set, and any flag tested against it reads as present.
        /// </summary>
        All = -1
    }

    /// <summary>Tipo de sistema a recalcular.</summary>
    public enum SystemKind
    {
        Pipe,
        Duct
    }
}
