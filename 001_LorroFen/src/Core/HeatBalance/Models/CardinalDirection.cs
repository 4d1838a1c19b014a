namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// Румб наружной нормали ограждения (восемь румбов). None — ориентация не определена
    /// (горизонтальные ограждения, ограждения без наружной нормали).
    /// </summary>
    public enum CardinalDirection
    {
        None,
        North,
        NorthEast,
        East,
        SouthEast,
        South,
        SouthWest,
        West,
        NorthWest
    }
}
