using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Надбавки к основным теплопотерям: ориентация наружного ограждения, угловые помещения,
    /// ветер, помещения с высотой выше базовой.
    /// </summary>
    public static class SurchargeCalculator
    {
        public static double Orientation(CardinalDirection direction, HeatLossInput input)
        {
            if (!input.ApplyOrientationSurcharge || direction == CardinalDirection.None)
            {
                return 0.0;
            }

            double value;
            // A direction that is missing from the table gets no surcharge.
            return input.OrientationSurcharges.TryGetValue(direction, out value) ? value : 0.0;
        }

        public static double Corner(bool isCornerRoom, HeatLossInput input)
        {
            return input.ApplyCornerSurcharge && isCornerRoom ? input.CornerSurcharge : 0.0;
        }

        /// <summary>
        /// Надбавка от ветра — двухступенчатая: основная при скорости ветра выше порога, увеличенная — при скорости выше второго порога.
        /// </summary>
        public static double Wind(HeatLossInput input)
        {
            if (!input.ApplyWindSurcharge)
            {
                return 0.0;
            }

            // The higher threshold is checked first, so the upper band replaces the base surcharge
            // instead of adding to it.
            if (input.WindSpeedMps > input.WindSurchargeHighThresholdMps)
            {
                return input.WindSurchargeHigh;
            }

            if (input.WindSpeedMps > input.WindSurchargeThresholdMps)
            {
                return input.WindSurcharge;
            }

            return 0.0;
        }

        /// <summary>
        /// Надбавка от высоты помещения: height_surcharge = min((h − порог) · c, max).
        /// </summary>
        public static double Height(double roomHeightM, HeatLossInput input)
        {
            if (!input.ApplyHeightSurcharge || roomHeightM <= input.HeightSurchargeThresholdM)
            {
                return 0.0;
            }

            // Example: h 5 m, threshold 4 m, 0.02 per metre gives 0.02, which is then capped at
            // HeightSurchargeMax.
            var raw = (roomHeightM - input.HeightSurchargeThresholdM) * input.HeightSurchargePerMeter;
            return System.Math.Min(raw, input.HeightSurchargeMax);
        }
    }
}
