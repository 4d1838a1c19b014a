#region Namespaces
#endregion

namespace LorroFen.Services.GALVODOR.Specification3
{
    /// <summary>
    /// Alcance de una comprobación.
    /// </summary>
    public enum SpecScope
    {
        /// <summary>Todo el modelo.</summary>
        Project,
        /// <summary>Solo los elementos visibles en la vista activa.</summary>
        ActiveView,
        /// <summary>Solo los elementos seleccionados en el modelo.</summary>
        Selection
    }
}
