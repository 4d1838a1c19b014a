using System.Collections.Generic;

namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// Исходные данные зимнего расчёта теплопотерь. Значения по умолчанию —
    /// <see cref="Reference.HeatBalanceDefaults.CreateHeatLossInput"/>.
    /// Надбавки — доли (0.05 = 5 %), не проценты.
    /// </summary>
    public class HeatLossInput
    {
        /// <summary>Отметка уровня земли, м (в координатах модели).</summary>
        public double GroundElevationM { get; set; }

        public double DefaultIndoorTemperatureC { get; set; }
        public double OutdoorTemperatureC { get; set; }
        public double GroundTemperatureC { get; set; }
        public double UnheatedSpaceTemperatureC { get; set; }

        public bool ApplyOrientationSurcharge { get; set; }
        public IDictionary<CardinalDirection, double> OrientationSurcharges { get; set; } = new Dictionary<CardinalDirection, double>();

        public bool ApplyCornerSurcharge { get; set; }
        public double CornerSurcharge { get; set; }

        public bool ApplyWindSurcharge { get; set; }
        public double WindSpeedMps { get; set; }
        public double WindSurcharge { get; set; }
        public double WindSurchargeThresholdMps { get; set; }
        public double WindSurchargeHigh { get; set; }
        public double WindSurchargeHighThresholdMps { get; set; }

        public bool ApplyHeightSurcharge { get; set; }
        public double HeightSurchargeThresholdM { get; set; }
        public double HeightSurchargePerMeter { get; set; }
        public double HeightSurchargeMax { get; set; }

        /// <summary>Ширина зоны пола по грунту, м, и R зон I, II, III, IV…, м²·°C/Вт.</summary>
        public double GroundZoneWidthM { get; set; }
        public IReadOnlyList<double> GroundZoneResistances { get; set; } = new List<double>();

        public bool ApplyThermalBridges { get; set; }
        /// <summary>ψ по ключу типа мостика, Вт/(м·°C).</summary>
        public IDictionary<string, double> ThermalBridgePsi { get; set; } = new Dictionary<string, double>();

        /// <summary>Кратность инфильтрации по назначению помещения, 1/ч.</summary>
        public IDictionary<RoomUsage, double> AirExchangeRates { get; set; } = new Dictionary<RoomUsage, double>();
    }
}
