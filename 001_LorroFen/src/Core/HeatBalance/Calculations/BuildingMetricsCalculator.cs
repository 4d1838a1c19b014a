/*
 * Rolls per-room heat loss and heat gain results up into building totals, per-kind breakdowns and
 * specific values. Null entries are dropped. Failed rooms stay in the Rooms list and raise
 * FailedRoomCount, but they add nothing to watts, area or volume. The specific values are
 * therefore taken over successful rooms only.
 */
using System.Collections.Generic;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Итоги здания: суммы по помещениям, разбивка по видам ограждений и составляющим,
    /// удельные показатели. Помещения с неудавшимся расчётом в суммы не входят, только в счётчик.
    /// </summary>
    public static class BuildingMetricsCalculator
    {
        /// <summary>
        /// Surface watts go to EnvelopeWatts and to the per-kind bucket. The room's infiltration,
        /// bridge and total watts, area and volume are added alongside.
        /// </summary>
        public static BuildingHeatLossResult AggregateHeatLoss(RoomHeatLossResult[] rooms, HeatLossInput input)
        {
            var result = new BuildingHeatLossResult();
            foreach (var room in rooms)
            {
                if (room == null) continue;
                result.Rooms.Add(room);
                if (room.Failed)
                {
                    result.FailedRoomCount++;
                    continue;
                }

                foreach (var surface in room.Surfaces)
                {
                    result.EnvelopeWatts += surface.TotalWatts;
                    var kind = surface.Surface.Kind;
                    // TryGetValue starts a missing kind at zero. A kind appears in the breakdown
                    // only if some surface of that kind exists.
                    result.EnvelopeWattsByKind[kind] = (result.EnvelopeWattsByKind.TryGetValue(kind, out var sum) ? sum : 0.0)
                                                       + surface.TotalWatts;
                }

                result.InfiltrationWatts += room.InfiltrationWatts;
                result.ThermalBridgeWatts += room.ThermalBridgeWatts;
                // The building total adds each room's own TotalWatts. It is not rebuilt from the
                // envelope, infiltration and bridge sums above.
                result.TotalWatts += room.TotalWatts;
                result.HeatedAreaM2 += room.Room.AreaM2;
                result.HeatedVolumeM3 += room.Room.VolumeM3;
            }

            // Удельная характеристика берётся по расчётной разности температур по умолчанию.
            var deltaT = input.DefaultIndoorTemperatureC - input.OutdoorTemperatureC;
            // Example: 5000 W over 100 m² gives 50 W/m². An empty or all-failed building has zero
            // area and gets 0 instead of a division by zero.
            result.WattsPerM2 = result.HeatedAreaM2 > 0.0 ? result.TotalWatts / result.HeatedAreaM2 : 0.0;
            // Example: 5000 W, 300 m³, 20 − (−26) = 46 °C gives 5000 / 13800 ≈ 0.362 W/(m³·°C).
            // Zero volume or a non-positive difference gives 0.
            result.WattsPerM3K = result.HeatedVolumeM3 > 0.0 && deltaT > 0.0
                ? result.TotalWatts / (result.HeatedVolumeM3 * deltaT) : 0.0;
            return result;
        }

        /// <summary>
        /// Follows the same null/failed rules as AggregateHeatLoss. Components are grouped by Kind,
        /// and no volume or temperature is involved.
        /// </summary>
        public static BuildingHeatGainResult AggregateHeatGain(RoomHeatGainResult[] rooms)
        {
            var result = new BuildingHeatGainResult();
            foreach (var room in rooms)
            {
                if (room == null) continue;
                result.Rooms.Add(room);
                if (room.Failed)
                {
                    result.FailedRoomCount++;
                    continue;
                }

                foreach (var component in room.Components)
                {
                    result.WattsByKind[component.Kind] = (result.WattsByKind.TryGetValue(component.Kind, out var sum) ? sum : 0.0)
                                                         + component.Watts;
                }

                result.TotalWatts += room.TotalWatts;
                result.AreaM2 += room.Room.AreaM2;
            }

            // Example: 3000 W over 120 m² gives 25 W/m². Zero area gives 0.
            result.WattsPerM2 = result.AreaM2 > 0.0 ? result.TotalWatts / result.AreaM2 : 0.0;
            return result;
        }
    }
}
