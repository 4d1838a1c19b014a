#region Namespaces
using System.Collections.Generic;
using Autodesk.Revit.DB;
#endregion

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// LastBoundaries is only meaningful after a call to GetElementsToTag, because each call
    /// replaces it.
    /// </summary>
    public interface IPipeGroupingService
    {
        /// <summary>
        /// Los límites calculados en la última llamada.
        /// </summary>
        IReadOnlyDictionary<string, int> LastBoundaries { get; }

        /// <summary>
        /// Filtra los elementos de entrada y devuelve el subconjunto que el motor
        /// debe etiquetar siguiendo las reglas de longitud mínima y de recorridos.
        /// </summary>
        HashSet<ElementId> GetElementsToTag(Document doc, IList<Element> elements, double minLengthFeet,
                                            bool branchMode = false, double spacingFeet = 0.0,
                                            IList<Element> network = null);
    }
}
