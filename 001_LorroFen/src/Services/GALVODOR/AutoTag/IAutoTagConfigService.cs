#region Namespaces
using LorroFen.Models.GALVODOR.AutoTag;
#endregion

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// Dónde vive la configuración de AutoTag.
    /// </summary>
    public enum AutoTagSettingsStorage
    {
        /// <summary>Dentro del modelo.</summary>
        Project,

        /// <summary>En este equipo (LorroFen.config).</summary>
        Local
    }
}

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// Persistencia de la configuración de AutoTag. Sin modelo abierto solo existe
    /// la de este equipo.
    /// </summary>
    public interface IAutoTagConfigService
    {
        /// <summary>
        /// These overloads take no document and read or write only this computer's config.
        /// </summary>
        AutoTagConfig LoadConfig();
        void SaveConfig(AutoTagConfig config);

        /// <summary>La configuración vigente en un modelo (proyecto o local).</summary>
        AutoTagConfig Load(Autodesk.Revit.DB.Document doc);

        /// <summary>Dónde se guardará la del modelo actual.</summary>
        AutoTagSettingsStorage StorageOf(Autodesk.Revit.DB.Document doc);

        /// <summary>
        /// The storage argument decides where the config goes, which may differ from where it was
        /// loaded.
        /// </summary>
        void Save(Autodesk.Revit.DB.Document doc, AutoTagConfig config,
                  AutoTagSettingsStorage storage);
    }
}
