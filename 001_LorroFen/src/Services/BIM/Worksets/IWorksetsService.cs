using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using LorroFen.Core.Worksets;

namespace LorroFen.Services.BIM.Worksets
{
    /// <summary>
    /// Servicio Revit de la herramienta Worksets: lee los worksets de usuario
    /// del modelo y mueve elementos de uno a otro.
    /// </summary>
    public interface IWorksetsService
    {
        /// <summary>
        /// Worksets are identified by int ids and elements by long ids.
        /// </summary>
        List<WorksetInfo> GetUserWorksets(Document doc);

        /// <summary>
        /// Como <see cref="GetUserWorksets(Document)"/>, teniendo en cuenta la vista indicada.
        /// </summary>
        List<WorksetInfo> GetUserWorksets(Document doc, View view);

        List<WorksetElementSnapshot> GetElements(Document doc, IReadOnlyList<WorksetInfo> worksets);

        List<WorksetMoveResult> Apply(Document doc, IReadOnlyList<WorksetMoveItem> moves);

        /// <summary>
        /// Nombres de parámetros de los elementos de muestra.
        /// </summary>
        List<string> GetParameterNames(Document doc, IReadOnlyList<long> sampleIds);

        /// <summary>
        /// Lee como texto el parámetro indicado para cada elemento.
        /// </summary>
        Dictionary<long, string> ReadParameterValues(Document doc, IReadOnlyList<long> ids,
                                                     string parameterName);

        /// <summary>
        /// Callers check this before offering DeleteWorksets.
        /// </summary>
        bool SupportsDelete { get; }

        WorksetOperationResult CreateWorkset(Document doc, string name);
        WorksetOperationResult CreateWorksets(Document doc, IReadOnlyList<string> names);
        WorksetOperationResult RenameWorkset(Document doc, int worksetId, string name);
        WorksetOperationResult SetActiveWorkset(Document doc, int worksetId);
        WorksetOperationResult SetDefaultVisibility(Document doc, IReadOnlyList<int> worksetIds, bool visible);
        WorksetOperationResult SetViewVisibility(Document doc, View view, IReadOnlyList<int> worksetIds, WorksetViewVisibility visibility);
        /// <summary>
        /// Elements in the deleted worksets are moved to moveToWorksetId.
        /// </summary>
        WorksetOperationResult DeleteWorksets(Document doc, IReadOnlyList<int> worksetIds, int moveToWorksetId);
        WorksetOperationResult SetPinned(Document doc, IReadOnlyList<long> ids, bool pinned);
        WorksetOperationResult SelectElements(UIDocument uidoc, IReadOnlyList<long> ids);
        /// <summary>
        /// The isolation is temporary and is undone with ResetTemporaryIsolation.
        /// </summary>
        WorksetOperationResult IsolateInActiveView(UIDocument uidoc, IReadOnlyList<long> ids);
        /// <summary>
        /// Limits the collection to the elements in inView.
        /// </summary>
        List<long> CollectElementIds(Document doc, IReadOnlyList<int> worksetIds, View inView);
        WorksetOperationResult ResetTemporaryIsolation(UIDocument uidoc);
    }

    /// <summary>
    /// Resultado de mover un elemento de workset.
    /// </summary>
    public enum WorksetMoveResultKind
    {
        /// <summary>
        /// Each move gives exactly one of these outcomes.
        /// </summary>
        Moved,
        Skipped,
        Error
    }

    /// <summary>
    /// Cómo mostrar un workset en una vista concreta.
    /// </summary>
    public enum WorksetViewVisibility
    {
        /// <summary>
        /// NotApplicable marks a view where workset visibility cannot be set.
        /// </summary>
        NotApplicable,
        Visible,
        Hidden,
        UseGlobal
    }
}
