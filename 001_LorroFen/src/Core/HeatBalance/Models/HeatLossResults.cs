/*
 * Holds heat loss results at three levels: surface, room and building. Aggregation adds surface
 * TotalWatts into envelope sums and a per-kind breakdown, then room totals into building totals.
 */
using System.Collections.Generic;

namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>Теплопотери через одно ограждение.</summary>
    public class SurfaceHeatLossResult
    {
        public EnvelopeSurface Surface { get; set; }
        public double DeltaT { get; set; }
        public double SurchargeSum { get; set; }
        public double BaseWatts { get; set; }
        public double TotalWatts { get; set; }
        public string Note { get; set; }
    }

    /// <summary>Теплопотери помещения. Failed — расчёт помещения не выполнен, значения нулевые.</summary>
    public class RoomHeatLossResult
    {
        public RoomData Room { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// Each surface's TotalWatts goes into both EnvelopeWatts and EnvelopeWattsByKind during
        /// aggregation.
        /// </summary>
        public List<SurfaceHeatLossResult> Surfaces { get; set; } = new List<SurfaceHeatLossResult>();
        public double InfiltrationWatts { get; set; }
        public double ThermalBridgeWatts { get; set; }
        public double TotalWatts { get; set; }
    }

    /// <summary>Итоги здания по теплопотерям.</summary>
    public class BuildingHeatLossResult
    {
        public List<RoomHeatLossResult> Rooms { get; set; } = new List<RoomHeatLossResult>();
        /// <summary>
        /// Failed rooms still appear in Rooms but count only here.
        /// </summary>
        public int FailedRoomCount { get; set; }

        public double EnvelopeWatts { get; set; }
        public double InfiltrationWatts { get; set; }
        public double ThermalBridgeWatts { get; set; }
        public double TotalWatts { get; set; }

        /// <summary>Теплопотери через ограждения по видам ограждений, Вт.</summary>
        public Dictionary<EnvelopeKind, double> EnvelopeWattsByKind { get; set; } = new Dictionary<EnvelopeKind, double>();

        /// <summary>
        /// Summed from non-failed rooms only.
        /// </summary>
        public double HeatedAreaM2 { get; set; }
        public double HeatedVolumeM3 { get; set; }

        /// <summary>Удельные теплопотери, Вт/м², и удельная тепловая характеристика, Вт/(м³·°C).</summary>
        public double WattsPerM2 { get; set; }
        /// <summary>
        /// Example: 5000 W, 300 m³ and a 46 °C difference give about 0.362. Zero volume or a
        /// non-positive difference gives 0.
        /// </summary>
        public double WattsPerM3K { get; set; }
    }
}
