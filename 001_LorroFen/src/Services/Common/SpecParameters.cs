using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR;
using LorroFen.Services.Common;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Готовит параметры спецификации для команд LorroFen.
    /// </summary>
    public static class SpecParameters
    {
        /// <summary>Подсказка пользователю, где меняются параметры спецификации.</summary>
        public const string WhereToChange = "Задаётся в «Настройка» → «Параметры спецификации». Это общая настройка для всех команд LorroFen.";

        /// <summary>Читает параметры спецификации для документа.</summary>
        public static NonModeledSettingsModel Load(Document doc)
        {
            // Settings are read through the service registered in Host, so Host must be set up
            // before this is called.
            return Host.GetService<INonModeledSettingsService>().LoadSettings(doc);
        }
    }
}
