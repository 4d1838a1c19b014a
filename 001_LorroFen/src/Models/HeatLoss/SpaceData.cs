using System.Collections.Generic;

namespace LorroFen.Models.HeatLoss
{
    /// <summary>Пространство (MEP Space) с ограждениями — вход расчёта теплопотерь и теплопритоков.</summary>
    public class SpaceData
    {
        public long RevitId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;

        /// <summary>Наружное пространство (улица, неотапливаемое) — без потерь и притоков.</summary>
        public bool IsExternal { get; set; }
        public bool SkipHeatGain { get; set; }
        public bool SkipInfiltration { get; set; }

        public double Area { get; set; }
        public double Volume { get; set; }

        /// <summary>Объём инфильтрующегося воздуха, м³/ч.</summary>
        public double AirVolume { get; set; }

        public double PeopleCount { get; set; }
        public double LightingPower { get; set; }
        public double EquipmentPower { get; set; }

        public double TempWinter { get; set; } = 20.0;
        public double TempSummer { get; set; } = 24.0;

        /// <summary>Ручная надбавка к теплопотерям, Вт (может быть отрицательной).</summary>
        public double AdditionalHeatLoss { get; set; }

        public List<BoundaryData> Boundaries { get; set; } = new List<BoundaryData>();
    }
}
