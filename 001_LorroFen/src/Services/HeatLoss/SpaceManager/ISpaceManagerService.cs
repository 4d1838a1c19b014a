#region Namespaces
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Core.SpaceManager;
using System.Collections.Generic;
#endregion

namespace LorroFen.Services.HeatLoss.SpaceManager
{
    /// <summary>
    /// Source rooms come from a link instance given by its long id.
    /// </summary>
    public interface ISpaceManagerService
    {
        /// <summary>
        /// Modelos de referencia disponibles.
        /// </summary>
        IReadOnlyList<SourceModelInfo> GetSourceModels(Document doc);

        /// <summary>
        /// Las habitaciones de un modelo de referencia.
        /// </summary>
        SourceRoomsData ReadRooms(Document doc, long linkInstanceId);

        /// <summary>
        /// Los espacios ya creados en este modelo.
        /// </summary>
        SpacesData ReadSpaces(Document doc);

        /// <summary>
        /// Crea los espacios correspondientes a las habitaciones elegidas.
        /// </summary>
        SpaceCreateResult CreateSpaces(Document doc, long linkInstanceId,
            IReadOnlyList<SpaceCreateItem> items, ExistingSpaceMode mode);

        /// <summary>
        /// Borra espacios por id.
        /// </summary>
        SpaceDeleteResult DeleteSpaces(Document doc, IReadOnlyCollection<long> spaceIds);

        /// <summary>
        /// Selecciona los elementos dados.
        /// </summary>
        void Select(UIDocument uidoc, IReadOnlyCollection<long> elementIds);
    }
}
