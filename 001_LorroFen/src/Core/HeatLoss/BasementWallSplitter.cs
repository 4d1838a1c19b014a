using System;

namespace LorroFen.Core.HeatLoss
{
    /// <summary>
    /// Стена, пересекающая уровень земли: надземная часть теряет тепло к наружному воздуху,
    /// заглублённая — к грунту. Площадь делится пропорционально высоте.
    /// </summary>
    public class BasementWallSplitter
    {
        public BasementSplitResult Split(double area, double r0, double zMin, double zMax,
            double groundLevelM, double tInt, double tExt, double tGround)
        {
            // Не делится, если стена не пересекает уровень земли или данные непригодны.
            if (area <= 0 || r0 <= 0 || zMax <= zMin || groundLevelM <= zMin || groundLevelM >= zMax)
                return new BasementSplitResult();

            double areaBelow = area * (groundLevelM - zMin) / (zMax - zMin);
            double areaAbove = area - areaBelow;
            return new BasementSplitResult
            {
                DidSplit = true,
                AreaAbove = areaAbove,
                AreaBelow = areaBelow,
                QAbove = areaAbove / r0 * (tInt - tExt),
                QBelow = areaBelow / r0 * (tInt - tGround),
            };
        }
    }

    public class BasementSplitResult
    {
        public bool DidSplit { get; set; }
        public double AreaAbove { get; set; }
        public double AreaBelow { get; set; }
        public double QAbove { get; set; }
        public double QBelow { get; set; }
    }
}
