using Autodesk.Revit.DB;

using LorroFen.Core;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services
{
    /// <summary>
    /// Modelo de almacenamiento de la configuración personalizable.
    /// </summary>
    public enum NonModeledSettingsStorage
    {
        /// <summary>Dentro del modelo.</summary>
        Project,
        /// <summary>En este equipo (LorroFen.config).</summary>
        Local
    }

    /// <summary>
    /// Load and StorageOf work per document, so each open model can use its own storage.
    /// </summary>
    public interface INonModeledSettingsService
    {
        /// <summary>
        /// La configuración vigente en un modelo (proyecto o local).
        /// </summary>
        NonModeledSettingsModel LoadSettings(Document doc);

        /// <summary>
        /// Dónde se guardará la del modelo actual.
        /// </summary>
        NonModeledSettingsStorage StorageOf(Document doc);

        /// <summary>
        /// Guarda la configuración en el almacenamiento indicado.
        /// </summary>
        void SaveSettings(Document doc, NonModeledSettingsModel settings, NonModeledSettingsStorage storage);
    }
}
