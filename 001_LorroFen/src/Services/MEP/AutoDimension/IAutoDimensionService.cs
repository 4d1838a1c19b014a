using System.Collections.Generic;

using Autodesk.Revit.DB;

using LorroFen.Models.MEP.AutoDimension;

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>
    /// Describe creates nothing, so it can run before Run.
    /// </summary>
    public interface IAutoDimensionService
    {
        /// <summary>
        /// Qué se encontraría en la vista con la selección dada, sin crear nada.
        /// </summary>
        AutoDimensionViewInfo Describe(Document doc, ViewPlan view, ICollection<ElementId> selection);

        /// <summary>
        /// Crea las cotas y devuelve el informe.
        /// </summary>
        AutoDimensionReport Run(Document doc, ViewPlan view, AutoDimensionConfig config,
                                ICollection<ElementId> scopeIds, (XYZ min, XYZ max)? box);
    }
}
