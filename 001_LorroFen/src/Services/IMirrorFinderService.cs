using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace LorroFen.Services
{
    /// <summary>
    /// Localiza instancias de familia volteadas (reflejadas).
    /// </summary>
    public interface IMirrorFinderService
    {
        /// <summary>
        /// Devuelve las instancias de familia volteadas del documento o, si
        /// <paramref name="activeViewOnly"/> es true, solo las de la vista activa.
        /// </summary>
        IEnumerable<FamilyInstance> GetMirroredElements(Document doc, bool activeViewOnly);
    }
}
