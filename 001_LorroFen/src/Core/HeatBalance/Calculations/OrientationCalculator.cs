using System;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Переводит азимут наружной нормали (градусы по часовой стрелке от севера)
    /// в румб из восьми румбов.
    /// </summary>
    public static class OrientationCalculator
    {
        public static CardinalDirection FromAzimuth(double? azimuthDeg)
        {
            if (!azimuthDeg.HasValue)
            {
                return CardinalDirection.None;
            }

            // C# % keeps the sign of the dividend, so −90 % 360 = −90; adding 360 gives 270.
            var normalized = azimuthDeg.Value % 360.0;
            if (normalized < 0.0)
            {
                normalized += 360.0;
            }

            // Границы сектора: 45°/2 = 22.5° к обеим сторонам от центра румба.
            var sector = (int)Math.Floor((normalized + 22.5) / 45.0) % 8;
            switch (sector)
            {
                case 0: return CardinalDirection.North;
                case 1: return CardinalDirection.NorthEast;
                case 2: return CardinalDirection.East;
                case 3: return CardinalDirection.SouthEast;
                case 4: return CardinalDirection.South;
                case 5: return CardinalDirection.SouthWest;
                case 6: return CardinalDirection.West;
                default: return CardinalDirection.NorthWest; // включает 7 (292.5°–337.5°)
            }
        }
    }
}
