/*
 * Bundles the inputs for one heat balance run: loss and gain inputs pre-filled from
 * HeatBalanceDefaults, collection and resistance-resolution settings, and a resistance catalog.
 */
using LorroFen.Core.HeatBalance.Geometry;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Core.HeatBalance.Reference;
using LorroFen.Core.HeatBalance.Resistance;

namespace LorroFen.Core.HeatBalance
{
    /// <summary>Входы для оркестрации (без WPF).</summary>
    public class HeatBalanceRunOptions
    {
        public HeatLossInput HeatLossInput { get; set; } = HeatBalanceDefaults.CreateHeatLossInput();
        public HeatGainInput HeatGainInput { get; set; } = HeatBalanceDefaults.CreateHeatGainInput();
        /// <summary>
        /// Defaults to false, so gains are skipped unless the caller opts in.
        /// </summary>
        public bool CalculateHeatGain { get; set; }
        public CollectionSettings CollectionSettings { get; set; } = new CollectionSettings();
        public ResistanceResolverOptions ResistanceOptions { get; set; } = new ResistanceResolverOptions();
        /// <summary>
        /// Stays null unless the caller assigns a catalog.
        /// </summary>
        public ITypeResistanceCatalog ResistanceCatalog { get; set; }
    }
}
