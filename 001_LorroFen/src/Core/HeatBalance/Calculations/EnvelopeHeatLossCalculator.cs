using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Расчёт теплопотерь через ограждения: плоские (стены/двери/окна/фонари/перекрытия),
    /// через грунт (постоянные зоны) и через подвальные стены (расщепление на слой на грунте и заглублённый слой).
    /// </summary>
    public static class EnvelopeHeatLossCalculator
    {
        /// <summary>
        /// Расчёт плоского (или приведённого) ограждения без грунта: Q = S / R · ΔT · n.
        /// </summary>
        public static SurfaceHeatLossResult Calculate(EnvelopeSurface surface, double deltaT, double surchargeSum)
        {
            var result = new SurfaceHeatLossResult
            {
                Surface = surface,
                DeltaT = deltaT,
                SurchargeSum = surchargeSum
            };

            // Each guard returns zero watts with a note instead of throwing, so a bad surface
            // still shows up in the breakdown with its reason.
            if (surface.AreaM2 <= 0.0)
            {
                result.Note = "Нулевая или отрицательная площадь — теплопотери приняты 0";
                return result;
            }

            if (!surface.ResistanceM2KW.HasValue || surface.ResistanceM2KW.Value <= 0.0)
            {
                result.Note = "R не определено или некорректно — теплопотери приняты 0";
                return result;
            }

            if (deltaT <= 0.0)
            {
                result.Note = "Разность температур не положительна — теплопотери приняты 0";
                return result;
            }

            // Example: 10 m² / R 2.5 · ΔT 46 · n 1.0 = 184 W; with surchargeSum 0.15 the total is
            // 211.6 W. Surcharges are fractions, not percent.
            result.BaseWatts = surface.AreaM2 / surface.ResistanceM2KW.Value * deltaT * surface.TemperatureFactorN;
            result.TotalWatts = result.BaseWatts * (1.0 + surchargeSum);
            return result;
        }
    }
}
