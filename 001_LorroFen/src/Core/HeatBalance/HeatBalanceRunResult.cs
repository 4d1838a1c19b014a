/*
 * Holds one run's outputs; heat loss and diagnostics start as empty objects, while HeatGain starts
 * null.
 */
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance
{
    /// <summary>Результат прогона ядра теплобаланса.</summary>
    public class HeatBalanceRunResult
    {
        public BuildingHeatLossResult HeatLoss { get; set; } = new BuildingHeatLossResult();
        public BuildingHeatGainResult HeatGain { get; set; }
        public DiagnosticsLog Diagnostics { get; set; } = new DiagnosticsLog();
    }
}
