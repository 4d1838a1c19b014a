using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>
    /// Lectura y reescritura de las referencias de las cotas a los ejes.
    /// </summary>
    public interface IGridRebindService
    {
        /// <summary>
        /// Las cotas de la vista.
        /// </summary>
        List<GridSourceInfo> Sources(Document doc, View view);

        /// <summary>
        /// Reescribe las referencias de las cotas indicadas.
        /// </summary>
        GridRebindReport Rebind(Document doc, View view, string targetKey,
                                ICollection<ElementId> dimensionIds);
    }
}
