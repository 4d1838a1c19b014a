#region Namespaces
using Autodesk.Revit.DB;
using LorroFen.Models.MEP.AutoDimension;
#endregion

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>
    /// Dónde vive la configuración.
    /// </summary>
    public enum AutoDimensionStorage
    {
        /// <summary>Dentro del modelo.</summary>
        Project,

        /// <summary>En este equipo (LorroFen.config).</summary>
        Local
    }

    /// <summary>
    /// Persistencia de la configuración. Sin modelo abierto solo existe la de este equipo.
    /// </summary>
    public interface IAutoDimensionConfigService
    {
        /// <summary>
        /// La configuración vigente en un modelo (proyecto o local).
        /// </summary>
        AutoDimensionConfig Load(Document doc);

        /// <summary>Dónde se guardará la del modelo actual.</summary>
        AutoDimensionStorage StorageOf(Document doc);

        /// <summary>
        /// Save writes to the chosen storage even when StorageOf reports a different one.
        /// </summary>
        void Save(Document doc, AutoDimensionConfig config, AutoDimensionStorage storage);
    }
}
