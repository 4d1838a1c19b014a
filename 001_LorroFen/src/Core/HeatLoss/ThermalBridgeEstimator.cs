using System.Collections.Generic;
using LorroFen.Models.HeatLoss;

namespace LorroFen.Core.HeatLoss
{
    /// <summary>
    /// Линейные теплопотери мостиков холода.
    /// ЭСКИЗ: длины узлов оцениваются по периметру и высоте наружных стен.
    /// Тот же delta_t, что для стен.
    /// </summary>
    public class ThermalBridgeEstimator
    {
        /// <summary>Q = Σ Ψ_i · L_i · delta_t по типовым узлам.</summary>
        public IReadOnlyList<ThermalBridgeEntry> Estimate(
            double deltaT,
            double externalPerimeter,
            int externalWallCount,
            double representativeWallHeight,
            bool hasFloor,
            bool hasRoof,
            double psiWallFloor,
            double psiCorner,
            double psiParapet)
        {
            var entries = new List<ThermalBridgeEntry>();
            // No entries are produced when the room is not colder than outside, so bridges never
            // subtract from the total.
            if (deltaT <= 0) return entries;

            // 1. Примыкание стен к плите (низ фасадного контура) — периметр
            if (hasFloor && externalPerimeter > 0 && psiWallFloor > 0)
                entries.Add(Make("Примыкание стена-плита", psiWallFloor, externalPerimeter, deltaT));

            // 2. Угол наружных стен — вертикальные углы:
            //    L = число наружных стен × высота стены
            if (externalWallCount >= 2 && representativeWallHeight > 0 && psiCorner > 0)
                entries.Add(Make("Угол наружных стен", psiCorner, externalWallCount * representativeWallHeight, deltaT));

            // 3. Парапет — верх фасадного контура при наличии кровли над помещением
            if (hasRoof && externalPerimeter > 0 && psiParapet > 0)
                entries.Add(Make("Парапет", psiParapet, externalPerimeter, deltaT));

            return entries;
        }

        /// <summary>
        /// DeltaT is stored on each entry so it can be shown later beside its Ψ and length.
        /// </summary>
        private static ThermalBridgeEntry Make(string label, double psi, double length, double deltaT)
            => new ThermalBridgeEntry { Label = label, Psi = psi, LengthM = length, DeltaT = deltaT, Q = psi * length * deltaT };
    }
}
