using System.Collections.Generic;

namespace LorroFen.Models.HeatLoss
{
    /// <summary>
    /// Одна ограждающая конструкция пространства; окна и двери стены — во вложенных Inserts.
    /// Незаданные отметки FaceZMin/FaceZMax хранятся как ±double.MaxValue.
    /// </summary>
    public class BoundaryData
    {
        public long ElementId { get; set; }
        public BoundaryType Type { get; set; }
        public string TypeName { get; set; } = string.Empty;
        public Orientation Orientation { get; set; }
        public bool IsExternal { get; set; }

        /// <summary>Площадь, м², и сопротивление теплопередаче R0, м²·°C/Вт.</summary>
        public double Area { get; set; }
        public double R0 { get; set; }

        /// <summary>Длина по контуру и высота, м.</summary>
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>Отметки низа и верха грани, м.</summary>
        public double FaceZMin { get; set; } = double.MaxValue;
        public double FaceZMax { get; set; } = double.MinValue;

        public List<BoundaryData> Inserts { get; set; } = new List<BoundaryData>();

        /// <summary>Теплопотери, записанные расчётом, Вт.</summary>
        public double CalculatedHeatLoss { get; set; }
    }
}
