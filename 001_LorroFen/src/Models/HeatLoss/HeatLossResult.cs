/*
 * Result types of the heat loss calculation. HeatLossResult holds one space's total, its parts and
 * a list of HeatLossComponent rows, and heat gain results reuse that row type for their own
 * breakdown. ThermalBridgeEntry records one bridge's ψ, length, temperature difference and heat
 * flow.
 */
using System;
using System.Collections.Generic;

namespace LorroFen.Models.HeatLoss
{
    /// <summary>Одна строка разбивки теплопотерь или теплопритоков.</summary>
    public class HeatLossComponent
    {
        public string Category { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public double R { get; set; }
        public double Area { get; set; }
        public double Q { get; set; }
    }

    /// <summary>Теплопотери одного пространства, Вт.</summary>
    public class HeatLossResult
    {
        public long SpaceId { get; set; }
        public string SpaceName { get; set; } = string.Empty;
        public string SpaceNumber { get; set; } = string.Empty;
        public DateTime CalculatedAt { get; set; }
        public List<HeatLossComponent> Components { get; set; } = new List<HeatLossComponent>();
        public double HeatLossWalls { get; set; }
        public double HeatLossInfiltration { get; set; }
        public double HeatLossAdditional { get; set; }
        public double TotalHeatLoss { get; set; }
    }

    /// <summary>Один оценённый мостик холода.</summary>
    public class ThermalBridgeEntry
    {
        public string Label { get; set; } = string.Empty;
        public double Psi { get; set; }
        public double LengthM { get; set; }
        public double DeltaT { get; set; }
        public double Q { get; set; }
    }
}
