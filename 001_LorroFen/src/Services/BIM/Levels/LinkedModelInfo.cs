using Autodesk.Revit.DB;

namespace LorroFen.Services.BIM.Levels
{
    /// <summary>Загруженная связь, из которой можно взять уровни.</summary>
    public sealed class LinkedModelInfo
    {
        public ElementId InstanceId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Заголовок документа связи.</summary>
        public string DocumentTitle { get; set; } = string.Empty;

        public string Display { get; set; } = string.Empty;

        public override string ToString() => Display;
    }

    /// <summary>Уровень связи в координатах текущей модели.</summary>
    public sealed class LinkedLevelInfo
    {
        public string Name { get; set; } = string.Empty;

        public ElementId LinkLevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Концы уровня на разрезе или фасаде связи; null — не прочитаны.</summary>
        public XYZ? ExtentStart { get; set; }

        public XYZ? ExtentEnd { get; set; }

        public double ElevationMeters { get; set; }

        public bool IsBuildingStory { get; set; }

        /// <summary>Рабочий набор уровня в связи.</summary>
        public string WorksetName { get; set; } = string.Empty;
    }
}
