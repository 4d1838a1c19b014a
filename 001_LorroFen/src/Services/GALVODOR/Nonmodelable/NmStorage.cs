namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Modelo de almacenamiento de la configuración personalizable.
    /// </summary>
    public enum NmStorage
    {
        /// <summary>Dentro del modelo.</summary>
        Project,

        /// <summary>En este equipo (LorroFen.config).</summary>
        Local
    }
}
