/*
 * Computes steady heat loss through a ground floor split into strips of fixed width that run
 * inward from the room's exterior perimeter. Each zone's area comes from the perimeter shortened
 * by the earlier strips, capped by the floor area still unassigned, and the last zone takes
 * whatever is left. Each zone loses its area divided by (zone resistance plus extra construction
 * resistance), times ΔT. The summed watts, each zone's area and a readable note come back together
 * in ZoneBreakdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Расчёт стационарных теплопотерь через грунт пола по постоянным зонам.
    /// Зоны представляют собой полосы грунта заданной ширины вдоль наружного контура помещения.
    /// R зоны = R_зоны + R_конструкции; Q_зоны = A_зоны / R · ΔT.
    /// </summary>
    public static class GroundFloorZoneCalculator
    {
        public static ZoneBreakdown Calculate(
            double floorAreaM2,
            double exteriorPerimeterM,
            int externalCornerCount,
            double deltaT,
            HeatLossInput input,
            double additionalResistanceM2KW = 0.0)
        {
            var result = new ZoneBreakdown();
            var zoneCount = input.GroundZoneResistances.Count;
            // The number of zones is the number of resistances in the input, so an empty list
            // gives a zero result that carries only a note, as does a non-positive area or ΔT.
            if (floorAreaM2 <= 0.0 || deltaT <= 0.0 || zoneCount == 0)
            {
                result.Note = "Нулевая площадь, неположительная ΔT или пустой список зон — теплопотери приняты 0";
                return result;
            }

            var zoneWidth = input.GroundZoneWidthM;
            // A negative corner count is treated as zero corners.
            var cornerCount = Math.Max(0, externalCornerCount);
            var remaining = floorAreaM2;
            var note = new StringBuilder("Зоны от периметра: ");

            for (var i = 0; i < zoneCount; i++)
            {
                var isLast = i == zoneCount - 1;
                double rawArea;
                double zoneArea;
                // When there is no perimeter or no zone width, the middle zones get zero area and
                // the last zone takes the whole floor.
                if (isLast || exteriorPerimeterM <= 0.0 || zoneWidth <= 0.0)
                {
                    rawArea = isLast ? remaining : 0.0;
                    zoneArea = rawArea;
                }
                else
                {
                    // A_N = max(0, P_N·a − X·a²), где P_N — периметр, уменьшенный на 2·X·a за каждую предыдущую зону;
                    // не больше оставшейся площади пола.
                    var perimeterTerm = exteriorPerimeterM - (2.0 * cornerCount * zoneWidth * i);
                    rawArea = Math.Min(Math.Max(0.0, perimeterTerm * zoneWidth - (cornerCount * zoneWidth * zoneWidth)), remaining);
                    // На первой зоне добавляем угловые квадраты a² в каждом наружном углу.
                    zoneArea = rawArea > 0.0 && i == 0
                        ? rawArea + (cornerCount * zoneWidth * zoneWidth)
                        : rawArea;
                }

                remaining = Math.Max(0.0, remaining - rawArea);
                result.ZoneAreasM2.Add(zoneArea);

                // A negative extra resistance is ignored. A zone whose total resistance is not
                // positive adds no watts, but its area is still listed.
                var effectiveResistance = input.GroundZoneResistances[i] + Math.Max(0.0, additionalResistanceM2KW);
                if (effectiveResistance > 0.0 && zoneArea > 0.0)
                {
                    result.TotalWatts += zoneArea / effectiveResistance * deltaT;
                }

                // Zones 1 to 4 are labelled I–IV; any zone after that gets its plain number.
                note.Append(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.##} м²; ", ToRoman(i + 1), zoneArea));
            }

            if (additionalResistanceM2KW > 0.0)
            {
                note.Append(string.Format(CultureInfo.InvariantCulture, "R конструкции +{0:0.##}", additionalResistanceM2KW));
            }

            // Removes the "; " left after the last entry.
            result.Note = note.ToString().TrimEnd(' ', ';');
            return result;
        }

        private static string ToRoman(int number)
        {
            switch (number)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                default: return number.ToString();
            }
        }

        /// <summary>
        /// If the method returns early, TotalWatts stays 0 and ZoneAreasM2 stays empty.
        /// </summary>
        public class ZoneBreakdown
        {
            public double TotalWatts { get; set; }
            public List<double> ZoneAreasM2 { get; } = new List<double>();
            public string Note { get; set; } = string.Empty;
        }
    }
}
