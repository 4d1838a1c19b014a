using Autodesk.Revit.DB;

namespace LorroFen.Services.HeatLoss
{
    /// <summary>
    /// Записывает результаты расчёта в параметры пространства по имени: только существующие,
    /// доступные для записи числовые параметры. Вызывается внутри открытой транзакции.
    /// </summary>
    public class ParameterBinder
    {
        public const string HeatLossParameter = "Расчётные теплопотери";
        public const string HeatGainParameter = "Расчётные теплопритоки";

        public bool Write(Element element, string parameterName, double value)
        {
            var parameter = element.LookupParameter(parameterName);
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double) return false;
            return parameter.Set(value);
        }
    }
}
