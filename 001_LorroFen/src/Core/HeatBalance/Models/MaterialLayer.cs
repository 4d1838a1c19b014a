namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// One layer of a wall, floor or roof type, from which the resistance is worked out when the
    /// type has no explicit value (<see cref="ResistanceSource.LayerCalculation"/>).
    /// </summary>
    public sealed class MaterialLayer
    {
    }
}
