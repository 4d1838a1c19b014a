/*
 * Computes a room's winter heat loss by sending each envelope surface down a path chosen by its
 * kind: ground floor zones, basement walls split at grade, or flat surfaces through
 * EnvelopeHeatLossCalculator. Infiltration is then added, plus linear thermal bridges when they
 * are enabled. The corner, wind and height surcharges are computed once per room and passed only
 * to outdoor surfaces with a known orientation. An exception on one surface is logged as an error
 * and the other surfaces still run.
 */
using System;
using System.Collections.Generic;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Агрегирует расчёт теплопотерь по помещению: Q_пом = Σ Q_ограждения + Q_инф + Q_мостики.
    /// </summary>
    public static class RoomHeatLossCalculator
    {
        public const string DiagnosticCategory = "Теплопотери";

        public static RoomHeatLossResult Calculate(RoomData room, HeatLossInput input, DiagnosticsLog diagnostics)
        {
            var result = new RoomHeatLossResult { Room = room };
            var roomRef = string.IsNullOrEmpty(room.Number) ? room.Name : room.Number + " " + room.Name;
            var tIn = room.WinterIndoorTemperatureC ?? input.DefaultIndoorTemperatureC;

            // These surcharges are fractions, summed once per room; for example, corner 0.05 +
            // wind 0.1 + height 0.02 gives 0.17.
            var roomSurcharge = SurchargeCalculator.Corner(room.IsCorner, input)
                                + SurchargeCalculator.Wind(input)
                                + SurchargeCalculator.Height(room.HeightM, input);

            foreach (var surface in room.Surfaces)
            {
                // A surface that throws is logged and left out of both Surfaces and the total.
                try
                {
                    var surfaceResult = CalculateSurface(surface, room, input, tIn, roomSurcharge, diagnostics, roomRef);
                    // A null result means the surface was skipped (next to a heated space) and
                    // produces no entry.
                    if (surfaceResult != null)
                    {
                        result.Surfaces.Add(surfaceResult);
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.Error(DiagnosticCategory,
                        "Ошибка расчёта ограждения \"" + surface.ElementName + "\": " + ex.Message,
                        roomRef, surface.ElementId);
                }
            }

            result.InfiltrationWatts = InfiltrationCalculator.Calculate(room, input);

            // Bridges always use the outdoor ΔT, whatever the adjacency of the surfaces around
            // them.
            if (input.ApplyThermalBridges)
            {
                var deltaTInt = tIn - input.OutdoorTemperatureC;
                result.ThermalBridgeWatts = ThermalBridgeCalculator.Calculate(room.ThermalBridges, deltaTInt, input, diagnostics, roomRef);
            }

            double sum = 0.0;
            foreach (var surfaceResult in result.Surfaces)
            {
                sum += surfaceResult.TotalWatts;
            }

            // The room total is the sum of the surface totals plus infiltration and bridges;
            // bridges stay 0 when they are disabled.
            result.TotalWatts = sum + result.InfiltrationWatts + result.ThermalBridgeWatts;
            return result;
        }

        private static SurfaceHeatLossResult CalculateSurface(
            EnvelopeSurface surface,
            RoomData room,
            HeatLossInput input,
            double tIn,
            double roomSurcharge,
            DiagnosticsLog diagnostics,
            string roomRef)
        {
            // No loss is counted between heated spaces, so null is returned and the caller adds no
            // entry.
            if (surface.Adjacency == Adjacency.AdjacentHeated)
            {
                return null;
            }

            // This is only a warning and the work goes on. Flat surfaces and basement walls then
            // yield 0, but a ground floor still gets zone losses, just with no added construction
            // resistance.
            if (!surface.ResistanceM2KW.HasValue || surface.ResistanceM2KW.Value <= 0.0)
            {
                diagnostics.Warning(DiagnosticCategory,
                    "У ограждения \"" + surface.ElementName + "\" не определено R — теплопотери приняты 0",
                    roomRef, surface.ElementId);
            }

            // A ground floor uses the ground temperature and gets no surcharges, so BaseWatts
            // equals TotalWatts.
            if (surface.Kind == EnvelopeKind.GroundFloor)
            {
                var deltaT = tIn - input.GroundTemperatureC;
                // R перекрытия добавляется к сопротивлению каждой зоны грунта.
                var zone = GroundFloorZoneCalculator.Calculate(
                    surface.AreaM2,
                    room.ExteriorPerimeterM,
                    room.ExternalCornerCount,
                    deltaT,
                    input,
                    surface.ResistanceM2KW.GetValueOrDefault());
                return new SurfaceHeatLossResult
                {
                    Surface = surface,
                    DeltaT = deltaT,
                    BaseWatts = zone.TotalWatts,
                    TotalWatts = zone.TotalWatts,
                    Note = zone.Note
                };
            }

            if (surface.Kind == EnvelopeKind.GroundWall)
            {
                // The splitter gives the areas above and below grade at the ground elevation; when
                // it cannot split, its note is logged as info.
                var split = BasementWallSplitter.Split(surface, input.GroundElevationM);
                if (!split.IsSplit)
                {
                    diagnostics.Info(DiagnosticCategory, split.Note, roomRef, surface.ElementId);
                }

                var r = surface.ResistanceM2KW.GetValueOrDefault();
                double aboveGroundWatts = 0.0;
                double belowGroundWatts = 0.0;
                // Example: 3 m² above and 6 m² below grade, R 2, tIn 20, outdoor −25, ground 5.
                // Above is 3/2·45 = 67.5 W and below is 6/2·15 = 45 W, total 112.5 W. The reported
                // DeltaT is the outdoor one, and no surcharges are applied.
                if (r > 0.0)
                {
                    var deltaTAbove = tIn - input.OutdoorTemperatureC;
                    var deltaTBelow = tIn - input.GroundTemperatureC;
                    if (deltaTAbove > 0.0)
                    {
                        aboveGroundWatts = split.AboveGroundAreaM2 / r * deltaTAbove;
                    }

                    if (deltaTBelow > 0.0)
                    {
                        belowGroundWatts = split.BelowGroundAreaM2 / r * deltaTBelow;
                    }
                }

                return new SurfaceHeatLossResult
                {
                    Surface = surface,
                    DeltaT = tIn - input.OutdoorTemperatureC,
                    BaseWatts = aboveGroundWatts + belowGroundWatts,
                    TotalWatts = aboveGroundWatts + belowGroundWatts,
                    Note = split.Note
                };
            }

            double deltaTPlane;
            // ΔT depends on what lies beyond the surface; any other adjacency uses the outdoor
            // temperature.
            switch (surface.Adjacency)
            {
                case Adjacency.Ground:
                    deltaTPlane = tIn - input.GroundTemperatureC;
                    break;
                case Adjacency.AdjacentUnheated:
                    deltaTPlane = tIn - input.UnheatedSpaceTemperatureC;
                    break;
                default:
                    deltaTPlane = tIn - input.OutdoorTemperatureC;
                    break;
            }

            // Надбавки на ориентацию и по помещению применяются только к наружным ограждениям.
            double surcharge = 0.0;
            // Example: an orientation of 0.1 plus a room surcharge of 0.17 gives 0.27, so the
            // total is base × 1.27. Outdoor surfaces with no orientation get no surcharge at all,
            // not even the room one.
            if (surface.Adjacency == Adjacency.Outdoor && surface.Direction != CardinalDirection.None)
            {
                surcharge = SurchargeCalculator.Orientation(surface.Direction, input) + roomSurcharge;
            }

            return EnvelopeHeatLossCalculator.Calculate(surface, deltaTPlane, surcharge);
        }
    }
}
