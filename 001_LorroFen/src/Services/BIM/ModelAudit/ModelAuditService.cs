namespace LorroFen.Services.BIM.ModelAudit
{
    /// <summary>
    /// Origen del perfil que se usa en una auditoría.
    /// </summary>
    public enum ProfileSource
    {
        /// <summary>La configuración por defecto.</summary>
        Default,
        /// <summary>Una configuración guardada en el modelo.</summary>
        Model,
        /// <summary>Un archivo.</summary>
        File,
        /// <summary>El perfil de un informe anterior.</summary>
        Snapshot
    }

    /// <summary>
    /// Dónde mirar el modelo.
    /// </summary>
    public enum AuditScope
    {
        /// <summary>Todo el modelo.</summary>
        Model,
        /// <summary>Solo la vista activa.</summary>
        ActiveView,
        /// <summary>Solo lo seleccionado.</summary>
        Selection
    }
}
