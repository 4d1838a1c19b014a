namespace LorroFen.Models.HeatLoss
{
    /// <summary>
    /// Ориентация наружного ограждения по восьми румбам. Имена совпадают с ключами
    /// <see cref="HeatGainInput.SolarByOrientation"/>. None — ориентация не определена.
    /// </summary>
    public enum Orientation
    {
        None,
        N,
        NE,
        E,
        SE,
        S,
        SW,
        W,
        NW
    }
}
