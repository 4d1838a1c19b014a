using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace LorroFen.Services
{
    /// <summary>
    /// Link instances and link types are changed separately, each keyed by its own element id.
    /// </summary>
    public interface ILinkWorksetService
    {
        /// <summary>
        /// Todos los RevitLinkInstance del documento.
        /// </summary>
        List<RevitLinkInstance> GetLinkInstances(Document doc);

        /// <summary>
        /// Worksets de usuario del documento anfitrión.
        /// </summary>
        List<Workset> GetUserWorksets(Document doc);

        /// <summary>
        /// Aplica las operaciones de asignación de workset y de fijado sobre las
        /// instancias y sobre los tipos de enlace elegidos.
        /// </summary>
        LinkWorksetUpdateResult UpdateWorksets(
            Document doc,
            Dictionary<ElementId, WorksetId> instanceChanges,
            Dictionary<ElementId, WorksetId> typeChanges,
            Dictionary<ElementId, bool> pinnedChanges);
    }
}
