namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// One layer of a wall, floor or roof type, from which the resistance is worked out when the
    /// type has no explicit value (<see cref="ResistanceSource.LayerCalculation"/>).
    /// </summary>
    public sealed class MaterialLayer
    {
        public string MaterialName { get; set; } = string.Empty;

        /// <summary>Толщина слоя, м.</summary>
        public double ThicknessM { get; set; }

        /// <summary>Теплопроводность материала λ, Вт/(м·°C); нет данных — null.</summary>
        public double? ConductivityWmK { get; set; }
    }
}
