#region Namespaces
#endregion

namespace LorroFen.Services.GALVODOR.Specification3
{
    /// <summary>
    /// Dónde vive la configuración de la validación de esquemas.
    /// </summary>
    public enum SpecStorage
    {
        /// <summary>Dentro del modelo.</summary>
        Project,
        /// <summary>En este equipo (LorroFen.config).</summary>
        Local
    }
}
