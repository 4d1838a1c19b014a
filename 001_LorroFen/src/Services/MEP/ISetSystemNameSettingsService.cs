#region Namespaces
using LorroFen.Core.SystemName;
using Autodesk.Revit.DB;
#endregion

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// Dónde vive la configuración de la herramienta.
    /// </summary>
    public enum SystemNameSettingsStorage
    {
        /// <summary>Dentro del modelo.</summary>
        Project,

        /// <summary>En este equipo (LorroFen.config).</summary>
        Local
    }

    /// <summary>
    /// Persistencia de la configuración. Sin modelo abierto solo existe la de este
    /// equipo.
    /// </summary>
    public interface ISetSystemNameSettingsService
    {
        /// <summary>La configuración vigente en un modelo (proyecto o local).</summary>
        SetSystemNameSettings Load(Document doc);

        /// <summary>Dónde se guardará la del modelo actual.</summary>
        SystemNameSettingsStorage StorageOf(Document doc);

        /// <summary>
        /// The chosen storage is passed in, so it can differ from the current one given by
        /// StorageOf.
        /// </summary>
        void Save(Document doc, SetSystemNameSettings settings, SystemNameSettingsStorage storage);
    }
}
