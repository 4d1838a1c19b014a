using System.Collections.Generic;

namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// Помещение (или пространство), собранное из модели и готовое к расчёту без доступа к Revit.
    /// </summary>
    public class RoomData
    {
        public long ElementId { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string LevelName { get; set; } = string.Empty;

        public RoomUsage Usage { get; set; }

        public double AreaM2 { get; set; }
        public double VolumeM3 { get; set; }
        public double HeightM { get; set; }

        /// <summary>Длина наружных стен по контуру помещения, м.</summary>
        public double ExteriorPerimeterM { get; set; }

        /// <summary>Число наружных углов (стыков двух наружных стен).</summary>
        public int ExternalCornerCount { get; set; }

        /// <summary>Угловое помещение: наружные стены двух и более ориентаций.</summary>
        public bool IsCorner { get; set; }

        /// <summary>Заданные в помещении значения; null — по умолчанию из входных данных.</summary>
        public double? WinterIndoorTemperatureC { get; set; }
        public double? LightingPowerW { get; set; }
        public double? EquipmentPowerW { get; set; }
        public int? OccupantCount { get; set; }

        public List<EnvelopeSurface> Surfaces { get; set; } = new List<EnvelopeSurface>();
        public List<ThermalBridge> ThermalBridges { get; set; } = new List<ThermalBridge>();
    }
}
