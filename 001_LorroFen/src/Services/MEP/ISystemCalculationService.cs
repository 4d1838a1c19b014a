using System.Collections.Generic;

using Autodesk.Revit.DB;

using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Models.MEP;

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// Collect only reads, and Apply writes one result for each change.
    /// </summary>
    public interface ISystemCalculationService
    {
        /// <summary>
        /// Los tipos de sistema que tiene el modelo, tuberías y conductos, con la
        /// situación de sus datos.
        /// </summary>
        List<SystemCalcTypeInfo> Collect(Document doc);

        /// <summary>
        /// Aplica los cambios elegidos.
        /// </summary>
        List<ElementProcessingResult> Apply(Document doc, IReadOnlyList<SystemCalcChange> changes);
    }
}
