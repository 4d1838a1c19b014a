using System.Xml.Serialization;

using Autodesk.Revit.DB;

using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// The overloads without a document act only on this computer's settings.
    /// </summary>
    public interface IRoomElevationsSettingsService
    {
        /// <summary>Configuración de este equipo.</summary>
        RoomElevationsSettings Load();

        /// <summary>Persistencia local.</summary>
        void Save(RoomElevationsSettings settings);

        /// <summary>Configuración para un documento: la del proyecto si existe; si no,
        /// la de este equipo.</summary>
        RoomElevationsSettings Load(Document doc);

        /// <summary>¿Ese documento guarda la configuración en el proyecto?</summary>
        bool IsProjectStorage(Document doc);

        /// <summary>Persistencia en el proyecto o en local.</summary>
        void Save(Document doc, RoomElevationsSettings settings, bool inProject);
    }
}
