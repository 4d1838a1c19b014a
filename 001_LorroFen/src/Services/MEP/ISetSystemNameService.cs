#region Namespaces
using LorroFen.Core.SystemName;
using LorroFen.Models.GALVODOR.Grouping;
using System.Collections.Generic;
using Autodesk.Revit.DB;
#endregion

namespace LorroFen.Services.MEP
{
    public interface ISetSystemNameService
    {
        /// <summary>
        /// The active view id and the selection are used only when the scope calls for them.
        /// </summary>
        IList<Element> Collect(Document doc, SystemNameScope scope, ElementId activeViewId,
                               ICollection<ElementId> selection);

        /// <summary>Los parámetros de texto editables presentes en los elementos.</summary>
        List<string> WritableTextParameters(IList<Element> elements);

        /// <summary>Cuántos de los elementos tienen ese parámetro.</summary>
        int CountWithParameter(IList<Element> elements, string parameterName);

        /// <summary>Aplica el nombre de sistema.</summary>
        List<ElementProcessingResult> Execute(Document doc, SetSystemNameSettings settings,
                                              IList<Element> elements);

        /// <summary>Vacía ese parámetro en los elementos.</summary>
        List<ElementProcessingResult> Clear(Document doc, SetSystemNameSettings settings,
                                            IList<Element> elements);
    }
}
