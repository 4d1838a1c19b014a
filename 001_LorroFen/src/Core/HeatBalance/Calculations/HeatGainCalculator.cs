/*
 * Builds a room's design heat gain as a list of components: occupants, lighting, equipment, solar
 * gain through outdoor glazing, and a fixed zero envelope-solar entry. Their watts are summed into
 * the total. Each component uses the room's own value when it is set, otherwise a per-usage
 * density from the input, falling back to HeatBalanceDefaults. Only the solar path writes
 * warnings, tagged with the category constant and a room reference.
 */
using System;
using System.Globalization;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Core.HeatBalance.Reference;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Расчётное теплопоступление в помещение: люди, освещение, оборудование,
    /// солнечная радиация. Внутренние источники — тепловыделения, не зависящие от погоды.
    /// </summary>
    public static class HeatGainCalculator
    {
        public const string DiagnosticCategory = "Теплопритоки";

        public static RoomHeatGainResult Calculate(RoomData room, HeatGainInput input, DiagnosticsLog diagnostics)
        {
            var result = new RoomHeatGainResult { Room = room };
            // The room reference in diagnostics is "number name", or just the name when the number
            // is empty.
            var roomRef = string.IsNullOrEmpty(room.Number) ? room.Name : room.Number + " " + room.Name;

            result.Components.Add(CalculatePeople(room, input));
            result.Components.Add(CalculateLighting(room, input));
            result.Components.Add(CalculateEquipment(room, input));
            result.Components.Add(CalculateSolar(room, input, diagnostics, roomRef));
            // This zero-watt entry keeps the component list at five entries.
            result.Components.Add(new HeatGainComponent
            {
                Kind = HeatGainComponentKind.EnvelopeSolar,
                Watts = 0.0,
                Note = "Не учитывается в данной версии"
            });

            // A plain sum; every component computed here is already clamped at zero or fixed at
            // zero.
            foreach (var component in result.Components)
            {
                result.TotalWatts += component.Watts;
            }

            return result;
        }

        private static HeatGainComponent CalculatePeople(RoomData room, HeatGainInput input)
        {
            double heat;
            // The input table overrides the default heat per person for this usage; if the input
            // has no entry, the defaults table is indexed directly.
            heat = input.HeatPerPersonW.TryGetValue(room.Usage, out heat) ? heat : HeatBalanceDefaults.HeatPerPersonW()[room.Usage];
            int count;
            string source;
            if (room.OccupantCount.HasValue)
            {
                // An explicit occupant count wins, and a negative count becomes 0.
                count = Math.Max(0, room.OccupantCount.Value);
                source = "задано в помещении";
            }
            else
            {
                // Example: 50 m² at 12 m²/person gives ceil(4.17) = 5 people, and 5 m² gives
                // ceil(0.42) = 1. A room with zero area, or a density that is not positive, gets 0
                // people.
                double areaPerPerson;
                areaPerPerson = input.AreaPerPersonM2.TryGetValue(room.Usage, out areaPerPerson) ? areaPerPerson : HeatBalanceDefaults.AreaPerPersonM2()[room.Usage];
                // При положительной плотности и площади — не менее 1 человека, иначе 0 человек.
                count = areaPerPerson > 0.0 && room.AreaM2 > 0.0
                    ? Math.Max(1, (int)Math.Ceiling(room.AreaM2 / areaPerPerson))
                    : 0;
                source = string.Format(CultureInfo.InvariantCulture, "по плотности {0:0.#} м²/чел", areaPerPerson);
            }

            // The clamp makes a negative heat value per person yield 0 W.
            return new HeatGainComponent
            {
                Kind = HeatGainComponentKind.People,
                Watts = Math.Max(0.0, count * heat),
                Note = string.Format(CultureInfo.InvariantCulture, "{0} чел ({1}) × {2:0.#} Вт", count, source, heat)
            };
        }

        private static HeatGainComponent CalculateLighting(RoomData room, HeatGainInput input)
        {
            double watts;
            string note;
            // Installed lighting power wins; otherwise area times the default specific power is
            // used, with a negative area treated as 0.
            if (room.LightingPowerW.HasValue)
            {
                watts = Math.Max(0.0, room.LightingPowerW.Value);
                note = string.Format(CultureInfo.InvariantCulture, "установленная мощность {0:0.#} Вт", watts);
            }
            else
            {
                watts = Math.Max(0.0, room.AreaM2) * input.DefaultLightingPowerWm2;
                note = string.Format(CultureInfo.InvariantCulture, "по удельной мощности {0:0.#} Вт/м²", input.DefaultLightingPowerWm2);
            }

            // The usage factor scales either source; for example, 300 W × 0.8 gives 240 W.
            return new HeatGainComponent
            {
                Kind = HeatGainComponentKind.Lighting,
                Watts = Math.Max(0.0, watts * input.LightingUsageFactor),
                Note = note
            };
        }

        private static HeatGainComponent CalculateEquipment(RoomData room, HeatGainInput input)
        {
            // Оборудование выделяется только если это задано — иначе 0 Вт (нет данных — нет расчёта).
            var watts = Math.Max(0.0, room.EquipmentPowerW ?? 0.0);
            // The note is null when equipment power is given, so only the missing case is
            // explained.
            return new HeatGainComponent
            {
                Kind = HeatGainComponentKind.Equipment,
                Watts = Math.Max(0.0, watts * input.EquipmentUsageFactor),
                Note = room.EquipmentPowerW.HasValue ? null : "мощность оборудования не задана — принято 0"
            };
        }

        private static HeatGainComponent CalculateSolar(
            RoomData room,
            HeatGainInput input,
            DiagnosticsLog diagnostics,
            string roomRef)
        {
            // glazingCount includes glazing skipped later for missing orientation or irradiance,
            // so the note counts those panes too.
            double total = 0.0;
            var glazingCount = 0;
            foreach (var surface in room.Surfaces)
            {
                // Солнечный приток учитывается только у наружного остекления
                // (окна, витражи). Двери не учитываются.
                var isGlazing = surface.Kind == EnvelopeKind.Window || surface.Kind == EnvelopeKind.CurtainWall;
                if (!isGlazing || surface.Adjacency != Adjacency.Outdoor)
                {
                    continue;
                }

                glazingCount++;
                if (surface.Direction == CardinalDirection.None)
                {
                    diagnostics.Warning(DiagnosticCategory,
                        "У остекления \"" + surface.ElementName + "\" не определена ориентация — солнечный приток по нему принят 0",
                        roomRef, surface.ElementId);
                    continue;
                }

                double intensity;
                // A direction that has no irradiance in the climate table logs a warning and adds
                // nothing.
                if (!input.SolarIrradianceWm2.TryGetValue(surface.Direction, out intensity))
                {
                    diagnostics.Warning(DiagnosticCategory,
                        string.Format("В справочнике климатической зоны \"{0}\" нет интенсивности для ориентации {1} — принято 0",
                            input.ClimateZoneKey, surface.Direction),
                        roomRef, surface.ElementId);
                    continue;
                }

                // An explicit glazed area wins; otherwise gross area times the glazing fraction is
                // used, e.g. 4 m² × 0.8 = 3.2 m².
                double glazedArea = surface.GlazingAreaM2 ?? (Math.Max(0.0, surface.AreaM2) * input.GlazingFraction);
                if (glazedArea <= 0.0)
                {
                    continue;
                }

                // Example: 3.2 m² × 400 W/m² × τ 0.5 × shading 0.9 = 576 W.
                total += glazedArea * intensity * input.GlazingSolarTransmittance * input.ShadingFactor;
            }

            return new HeatGainComponent
            {
                Kind = HeatGainComponentKind.SolarThroughGlazing,
                Watts = Math.Max(0.0, total),
                Note = glazingCount == 0
                    ? "Наружного остекления нет — приток 0"
                    : string.Format(CultureInfo.InvariantCulture, "{0} окн./витраж., зона \"{1}\", τ={2:0.##}",
                        glazingCount, input.ClimateZoneKey, input.GlazingSolarTransmittance)
            };
        }
    }
}
