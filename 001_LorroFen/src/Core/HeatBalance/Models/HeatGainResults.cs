/*
 * Holds heat gain results at three levels. Each component has a kind and watts, each room has a
 * list of them and a Failed flag, and the building sums them.
 * BuildingMetricsCalculator.AggregateHeatGain fills the building level from non-failed rooms.
 */
using System.Collections.Generic;

namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>Одна составляющая теплопоступлений помещения.</summary>
    public class HeatGainComponent
    {
        public HeatGainComponentKind Kind { get; set; }
        public double Watts { get; set; }
        public string Note { get; set; }
    }

    /// <summary>Теплопоступления помещения. Failed — расчёт помещения не выполнен.</summary>
    public class RoomHeatGainResult
    {
        public RoomData Room { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// Aggregation adds each component's Watts into WattsByKind under its Kind.
        /// </summary>
        public List<HeatGainComponent> Components { get; set; } = new List<HeatGainComponent>();
        public double TotalWatts { get; set; }
    }

    /// <summary>Итоги здания по теплопоступлениям.</summary>
    public class BuildingHeatGainResult
    {
        public List<RoomHeatGainResult> Rooms { get; set; } = new List<RoomHeatGainResult>();
        public int FailedRoomCount { get; set; }
        public double TotalWatts { get; set; }
        public Dictionary<HeatGainComponentKind, double> WattsByKind { get; set; } = new Dictionary<HeatGainComponentKind, double>();
        public double AreaM2 { get; set; }
        /// <summary>
        /// Set to TotalWatts / AreaM2 by aggregation, or 0 when the area is 0.
        /// </summary>
        public double WattsPerM2 { get; set; }
    }
}
