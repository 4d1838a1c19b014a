/*
 * Sums linear thermal bridge losses ψ·l·ΔT over a room's bridges. ψ comes from the bridge itself
 * or, when that is not positive, from the input table by type key. Bridges with a non-positive
 * length or ψ are skipped, and a missing table entry also logs a warning.
 */
using System.Collections.Generic;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Теплопотери через линейные мостики охлаждения: Q = ψ · l · ΔT.
    /// </summary>
    public static class ThermalBridgeCalculator
    {
        public static double Calculate(
            IReadOnlyList<ThermalBridge> bridges,
            double deltaT,
            HeatLossInput input,
            DiagnosticsLog diagnostics,
            string roomRef = null)
        {
            // A null or empty list, or a ΔT that is not positive, returns 0 with no diagnostics.
            if (bridges == null || bridges.Count == 0 || deltaT <= 0.0)
            {
                return 0.0;
            }

            double total = 0.0;
            foreach (var bridge in bridges)
            {
                if (bridge.LengthM <= 0.0)
                {
                    continue;
                }

                double psi = bridge.PsiWmK;
                // The bridge's own ψ is used when it is positive; otherwise the table lookup
                // overwrites psi.
                if (psi <= 0.0 && !input.ThermalBridgePsi.TryGetValue(bridge.TypeKey, out psi))
                {
                    diagnostics.Warning("Мостики холода",
                        "Для мостика \"" + bridge.TypeKey + "\" не задан коэффициент ψ — мостик пропущен",
                        roomRef, null);
                    continue;
                }

                // A table value of zero or less skips the bridge without a warning.
                if (psi <= 0.0)
                {
                    continue;
                }

                // Example: ψ 0.3 W/(m·K) × 5 m × ΔT 45 gives 67.5 W.
                total += psi * bridge.LengthM * deltaT;
            }

            return total;
        }
    }
}
