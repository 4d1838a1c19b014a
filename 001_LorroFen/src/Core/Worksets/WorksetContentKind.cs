namespace LorroFen.Core.Worksets
{
    /// <summary>Какой тип контента лежит в наборе. Порядок значений — порядок вывода.</summary>
    public enum WorksetContentKind
    {
        /// <summary>Ссылка на связанный Revit.</summary>
        RevitLink = 0,

        /// <summary>Ссылка на DWG/DXF.</summary>
        CadLink,

        /// <summary>Экземпляр DWG, импортированный в вид.</summary>
        CadImport,

        /// <summary>Облако точек (.rcp / .rcs).</summary>
        PointCloud,

        /// <summary>Уровни и оси.</summary>
        Datum,

        /// <summary>Элемент модели.</summary>
        Model,

        /// <summary>
        /// Other has no summary. It sorts last, is titled "Прочее", and is counted as model by the
        /// tally.
        /// </summary>
        Other,
    }

    public static class WorksetContentKinds
    {
        /// <summary>
        /// The display order is the numeric enum value, so reordering the members changes the order
        /// shown in the window.
        /// </summary>
        public static int Order(WorksetContentKind kind) => (int)kind;

        public static string Title(WorksetContentKind kind)
        {
            switch (kind)
            {
                case WorksetContentKind.RevitLink: return "Связи Revit";
                case WorksetContentKind.CadLink: return "Связи CAD";
                case WorksetContentKind.CadImport: return "Импорт CAD";
                case WorksetContentKind.PointCloud: return "Облака точек";
                case WorksetContentKind.Datum: return "Уровни и оси";
                case WorksetContentKind.Model: return "Модель";
                default: return "Прочее";
            }
        }

        /// <summary>Внешний контент: связи, импорт и облака точек.</summary>
        public static bool IsExternal(WorksetContentKind kind) =>
            kind == WorksetContentKind.RevitLink || kind == WorksetContentKind.CadLink
            || kind == WorksetContentKind.CadImport || kind == WorksetContentKind.PointCloud;
    }
}
