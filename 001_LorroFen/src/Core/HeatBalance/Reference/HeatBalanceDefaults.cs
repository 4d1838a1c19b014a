/*
 * Builds default heat loss and heat gain inputs from fixed values and helper factories. Each
 * helper creates a new dictionary on every call, so editing one input never affects another. Solar
 * intensities come from one of three eight-value arrays chosen by climate key, laid out clockwise
 * from North.
 */
using System.Collections.Generic;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Reference
{
    /// <summary>
    /// Справочные значения по умолчанию (СП 50.13330, СП 60.13330, СП 131.13330).
    /// Каждый вызов возвращает новый объект, который вызывающий может менять.
    /// </summary>
    public static class HeatBalanceDefaults
    {
        /// <summary>
        /// The default indoor and outdoor temperatures give a design difference of 20 − (−26) = 46
        /// °C. The orientation table has no entry for CardinalDirection.None. Wind surcharges and
        /// thermal bridges start disabled.
        /// </summary>
        public static HeatLossInput CreateHeatLossInput() => new HeatLossInput
        {
            GroundElevationM = 0.0,
            DefaultIndoorTemperatureC = 20.0,
            OutdoorTemperatureC = -26.0,
            GroundTemperatureC = 5.0,
            UnheatedSpaceTemperatureC = 5.0,

            // Север, восток, северо-восток, северо-запад — 0.10; юго-восток и запад — 0.05.
            ApplyOrientationSurcharge = true,
            OrientationSurcharges = new Dictionary<CardinalDirection, double>
            {
                [CardinalDirection.North] = 0.10,
                [CardinalDirection.NorthEast] = 0.10,
                [CardinalDirection.East] = 0.10,
                [CardinalDirection.NorthWest] = 0.10,
                [CardinalDirection.SouthEast] = 0.05,
                [CardinalDirection.West] = 0.05,
                [CardinalDirection.South] = 0.0,
                [CardinalDirection.SouthWest] = 0.0,
            },

            ApplyCornerSurcharge = true,
            CornerSurcharge = 0.05,

            ApplyWindSurcharge = false,
            WindSpeedMps = 4.0,
            WindSurcharge = 0.05,
            WindSurchargeThresholdMps = 5.0,
            WindSurchargeHigh = 0.10,
            WindSurchargeHighThresholdMps = 10.0,

            // 2 % на каждый метр высоты сверх 4 м, но не более 15 %.
            ApplyHeightSurcharge = true,
            HeightSurchargeThresholdM = 4.0,
            HeightSurchargePerMeter = 0.02,
            HeightSurchargeMax = 0.15,

            GroundZoneWidthM = 2.0,
            GroundZoneResistances = new List<double> { 2.1, 4.3, 8.6, 14.2 },

            ApplyThermalBridges = false,
            ThermalBridgePsi = new Dictionary<string, double>
            {
                [ThermalBridgeKeys.BuildingCorner] = 0.10,
                [ThermalBridgeKeys.FloorJunction] = 0.40,
                [ThermalBridgeKeys.Parapet] = 0.40,
                [ThermalBridgeKeys.WindowReveal] = 0.15,
            },

            AirExchangeRates = AirExchangeRates(),
        };

        /// <summary>
        /// The stored ClimateZoneKey and the irradiance table are both built from Middle55 here.
        /// Changing the key later does not rebuild SolarIrradianceWm2.
        /// </summary>
        public static HeatGainInput CreateHeatGainInput() => new HeatGainInput
        {
            HeatPerPersonW = HeatPerPersonW(),
            AreaPerPersonM2 = AreaPerPersonM2(),
            DefaultLightingPowerWm2 = 10.0,
            LightingUsageFactor = 0.9,
            EquipmentUsageFactor = 0.8,
            GlazingFraction = 0.8,
            GlazingSolarTransmittance = 0.6,
            ShadingFactor = 0.8,
            ClimateZoneKey = ClimateZoneKeys.Middle55,
            SolarIrradianceWm2 = SolarIrradianceWm2(ClimateZoneKeys.Middle55),
        };

        /// <summary>Явные тепловыделения одного человека, Вт.</summary>
        public static IDictionary<RoomUsage, double> HeatPerPersonW() => new Dictionary<RoomUsage, double>
        {
            [RoomUsage.Residential] = 90.0,
            [RoomUsage.Office] = 100.0,
            [RoomUsage.Public] = 100.0,
            [RoomUsage.Retail] = 110.0,
            [RoomUsage.Industrial] = 130.0,
        };

        /// <summary>Площадь на одного человека, м².</summary>
        public static IDictionary<RoomUsage, double> AreaPerPersonM2() => new Dictionary<RoomUsage, double>
        {
            [RoomUsage.Residential] = 20.0,
            [RoomUsage.Office] = 6.0,
            [RoomUsage.Public] = 3.0,
            [RoomUsage.Retail] = 4.0,
            [RoomUsage.Industrial] = 10.0,
        };

        /// <summary>Кратность инфильтрации, 1/ч.</summary>
        public static IDictionary<RoomUsage, double> AirExchangeRates() => new Dictionary<RoomUsage, double>
        {
            [RoomUsage.Residential] = 0.5,
            [RoomUsage.Office] = 0.5,
            [RoomUsage.Public] = 0.7,
            [RoomUsage.Retail] = 0.7,
            [RoomUsage.Industrial] = 1.0,
        };

        /// <summary>
        /// Максимальная интенсивность суммарной солнечной радиации на вертикальную поверхность
        /// в июле, Вт/м², по румбам для климатической зоны. Неизвестный ключ — средняя полоса.
        /// </summary>
        public static IDictionary<CardinalDirection, double> SolarIrradianceWm2(string climateZoneKey)
        {
            // Any key other than the two named zones uses the last array, and so does a null key.
            double[] v = climateZoneKey switch
            {
                ClimateZoneKeys.South45 => new[] { 80.0, 330.0, 530.0, 430.0, 320.0, 430.0, 530.0, 330.0 },
                ClimateZoneKeys.North65 => new[] { 130.0, 380.0, 520.0, 470.0, 420.0, 470.0, 520.0, 380.0 },
                _ => new[] { 90.0, 350.0, 530.0, 450.0, 360.0, 450.0, 530.0, 350.0 },
            };
            // Arrays are read in this order: North, NorthEast, East, SouthEast, South, SouthWest,
            // West, NorthWest. CardinalDirection.None gets no entry.
            return new Dictionary<CardinalDirection, double>
            {
                [CardinalDirection.North] = v[0],
                [CardinalDirection.NorthEast] = v[1],
                [CardinalDirection.East] = v[2],
                [CardinalDirection.SouthEast] = v[3],
                [CardinalDirection.South] = v[4],
                [CardinalDirection.SouthWest] = v[5],
                [CardinalDirection.West] = v[6],
                [CardinalDirection.NorthWest] = v[7],
            };
        }
    }
}
