/*
 * Holds the inputs and per-space result of the heat gain calculation. UsageProfile.For maps a room
 * usage to an occupancy density and a per-person heat output, and HeatGainInput starts from the
 * residential profile. Solar intensity is looked up by the name of an Orientation value, so the
 * dictionary keys must stay equal to the enum member names. HeatGainResult carries the four gain
 * parts, their total and a breakdown in HeatLossComponent rows.
 */
using System.Collections.Generic;

namespace LorroFen.Models.HeatLoss
{
    /// <summary>Профиль использования: плотность людей и тепловыделения одного человека.</summary>
    public class UsageProfile
    {
        public RoomUsage Usage { get; set; }
        public double PeoplePerM2 { get; set; }
        public double WattsPerPerson { get; set; }

        /// <summary>
        /// Any usage other than Office and Industrial, Residential included, falls to the
        /// residential profile, and Usage is then set to Residential whatever value was passed.
        /// Example: Office gives 60 m² × 1/6 = 10 people, and 10 × 100 W = 1000 W.
        /// </summary>
        public static UsageProfile For(RoomUsage usage) => usage switch
        {
            RoomUsage.Office => new UsageProfile { Usage = usage, PeoplePerM2 = 1.0 / 6.0, WattsPerPerson = 100.0 },
            RoomUsage.Industrial => new UsageProfile { Usage = usage, PeoplePerM2 = 0.1, WattsPerPerson = 130.0 },
            _ => new UsageProfile { Usage = RoomUsage.Residential, PeoplePerM2 = 0.05, WattsPerPerson = 90.0 },
        };
    }

    /// <summary>Параметры расчёта теплопритоков (старый модуль).</summary>
    public class HeatGainInput
    {
        /// <summary>
        /// Defaults to a fresh residential profile of 0.05 people per m² at 90 W each.
        /// </summary>
        public UsageProfile UsageProfile { get; set; } = UsageProfile.For(RoomUsage.Residential);

        /// <summary>Расчётная летняя температура наружного воздуха, °C.</summary>
        public double TExtSummerC { get; set; } = 28.0;

        public double SolarTransmission { get; set; } = 0.6;
        public double ShadingFactor { get; set; } = 0.8;

        /// <summary>Интенсивность солнечной радиации, Вт/м², по имени ориентации (<see cref="Orientation"/>).</summary>
        public IDictionary<string, double> SolarByOrientation { get; set; } = new Dictionary<string, double>
        {
            [nameof(Orientation.N)] = 90.0,
            [nameof(Orientation.NE)] = 350.0,
            [nameof(Orientation.E)] = 530.0,
            [nameof(Orientation.SE)] = 450.0,
            [nameof(Orientation.S)] = 360.0,
            [nameof(Orientation.SW)] = 450.0,
            [nameof(Orientation.W)] = 530.0,
            [nameof(Orientation.NW)] = 350.0,
        };
    }

    /// <summary>Теплопритоки одного пространства, Вт.</summary>
    public class HeatGainResult
    {
        public long SpaceId { get; set; }
        public string SpaceName { get; set; } = string.Empty;
        public string SpaceNumber { get; set; } = string.Empty;
        public double QPeople { get; set; }
        public double QLighting { get; set; }
        public double QEquipment { get; set; }
        public double QSolar { get; set; }
        public double Total { get; set; }
        /// <summary>
        /// Breakdown rows reuse the HeatLossComponent type of heat loss results.
        /// </summary>
        public List<HeatLossComponent> Components { get; set; } = new List<HeatLossComponent>();
    }
}
