using System;
using System.Collections.Generic;

namespace LorroFen.Core.HeatLoss
{
    /// <summary>
    /// Пол по грунту по зонам шириной 2 м вдоль наружных стен: зоны I–III по длине наружных стен,
    /// остаток площади — зона IV. R зон — нормативные сопротивления неутеплённого пола.
    /// </summary>
    public class GroundFloorZoneCalculator
    {
        private const double ZoneWidth = 2.0;
        private static readonly string[] Names = { "Зона I", "Зона II", "Зона III", "Зона IV" };
        private static readonly double[] Resistances = { 2.1, 4.3, 8.6, 14.2 };

        public IEnumerable<FloorZone> Calculate(double area, double externalWallLength, double deltaT)
        {
            var zones = new List<FloorZone>();
            double remaining = Math.Max(0.0, area);
            for (int i = 0; i < Names.Length && remaining > 0; i++)
            {
                bool isLast = i == Names.Length - 1;
                double zoneArea = isLast ? remaining : Math.Min(remaining, Math.Max(0.0, externalWallLength) * ZoneWidth);
                if (zoneArea <= 0) continue;
                remaining -= zoneArea;
                zones.Add(new FloorZone
                {
                    Name = Names[i],
                    Area = zoneArea,
                    R = Resistances[i],
                    Q = zoneArea / Resistances[i] * deltaT,
                });
            }
            return zones;
        }
    }
}
