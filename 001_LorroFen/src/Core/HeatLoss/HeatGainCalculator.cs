/*
 * Estimates a space's heat gains from people, lighting, equipment and solar radiation through
 * external windows. Calculate combines the space's data with the HeatGainInput profile, solar
 * table and factors. It sets the four terms and their Total, then lists each positive term as a
 * component.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using LorroFen.Models.HeatLoss;

namespace LorroFen.Core.HeatLoss
{
    public class HeatGainCalculator
    {
        public HeatGainResult Calculate(SpaceData space, HeatGainInput input)
        {
            var result = new HeatGainResult
            {
                SpaceId = space.RevitId,
                SpaceName = space.Name,
                SpaceNumber = space.Number,
            };
            // External or skip-flagged spaces return only their identifiers, with no terms or
            // components.
            if (space.IsExternal || space.SkipHeatGain) return result;

            // ── 1. Люди ────────────────────────────────────────────────
            // Явное число >0 — как есть; иначе площадь × норматив (PeoplePerM2).
            double peopleCount = space.PeopleCount > 0
                ? space.PeopleCount
                : input.UsageProfile.PeoplePerM2 * space.Area;
            // Example: 50 m² at 0.1 people/m² gives 5 people; at 100 W each, that is 500 W.
            double qPeople = peopleCount * input.UsageProfile.WattsPerPerson;
            double qLighting = space.LightingPower;      // Вт (уже в Вт)
            double qEquipment = space.EquipmentPower;    // Вт (уже в Вт)

            // ── 2. Солнечная радиация через окна ───────────────────────
            // Для наружных окон, если летняя температура наружного воздуха
            // выше расчётной температуры помещения; приток зависит от ориентации окна.
            double qSolar = 0.0;

            // Solar gain counts only when the summer outdoor temperature is strictly above the
            // room's summer design temperature.
            if (input.TExtSummerC > space.TempSummer)
            {
                // Only windows held as inserts of some boundary are scanned, whether or not that
                // boundary is external; a window stored as a top-level boundary adds nothing.
                foreach (var wall in space.Boundaries)
                {
                    foreach (var win in wall.Inserts.Where(b =>
                        b.Type == BoundaryType.Window && b.IsExternal))
                    {
                        if (win.Area <= 0) continue;
                        string orient = win.Orientation.ToString();
                        // The enum name is the table key, so a missing key or a non-positive
                        // irradiance skips the window. Example: 2 m² × 300 × 0.6 transmission ×
                        // 0.7 shading = 252 W.
                        if (!input.SolarByOrientation.TryGetValue(orient, out double irr)) continue;
                        if (irr <= 0) continue;
                        qSolar += win.Area * irr * input.SolarTransmission * input.ShadingFactor;
                    }
                }
            }

            // ── 3. Суммирование ────────────────────────────────────────
            result.QPeople = qPeople;
            result.QLighting = qLighting;
            result.QEquipment = qEquipment;
            result.QSolar = qSolar;
            // Total adds all four terms as they are, while the component list keeps only the
            // positive ones.
            result.Total = qPeople + qLighting + qEquipment + qSolar;

            // ── 4. Разбивка по компонентам ──────────────────────────────
            if (qPeople > 0) result.Components.Add(new HeatLossComponent
                { Category = "GainPeople", Label = "Люди", Q = qPeople });
            if (qLighting > 0) result.Components.Add(new HeatLossComponent
                { Category = "GainLighting", Label = "Освещение", Q = qLighting });
            if (qEquipment > 0) result.Components.Add(new HeatLossComponent
                { Category = "GainEquipment", Label = "Оборудование", Q = qEquipment });
            if (qSolar > 0) result.Components.Add(new HeatLossComponent
                { Category = "GainSolar", Label = "Солнечная радиация через окна", Q = qSolar });

            return result;
        }
    }
}
