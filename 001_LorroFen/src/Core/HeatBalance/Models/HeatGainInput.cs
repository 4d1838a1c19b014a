using System.Collections.Generic;

namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// Исходные данные летнего расчёта теплопоступлений. Значения по умолчанию —
    /// <see cref="Reference.HeatBalanceDefaults.CreateHeatGainInput"/>.
    /// </summary>
    public class HeatGainInput
    {
        /// <summary>Тепловыделения одного человека, Вт, и площадь на человека, м², по назначению.</summary>
        public IDictionary<RoomUsage, double> HeatPerPersonW { get; set; } = new Dictionary<RoomUsage, double>();
        public IDictionary<RoomUsage, double> AreaPerPersonM2 { get; set; } = new Dictionary<RoomUsage, double>();

        public double DefaultLightingPowerWm2 { get; set; }
        public double LightingUsageFactor { get; set; }
        public double EquipmentUsageFactor { get; set; }

        /// <summary>Доля остекления в площади проёма (без рамы), если площадь стекла не задана.</summary>
        public double GlazingFraction { get; set; }
        public double GlazingSolarTransmittance { get; set; }
        public double ShadingFactor { get; set; }

        /// <summary>Ключ климатической зоны (<see cref="Reference.ClimateZoneKeys"/>) и её интенсивности, Вт/м².</summary>
        public string ClimateZoneKey { get; set; } = string.Empty;
        public IDictionary<CardinalDirection, double> SolarIrradianceWm2 { get; set; } = new Dictionary<CardinalDirection, double>();
    }
}
