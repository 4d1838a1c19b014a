/*
 * Declares the Revit-side level operations: reading the document's levels, its linked models, the
 * levels of one link instance and the user workset names, then applying, stretching or renaming
 * levels. Each change method returns one LevelOperationResult list for the changes it was given.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace LorroFen.Services.BIM.Levels
{
    public interface ILevelsService
    {
        List<LevelInfo> GetLevels(Document doc);

        List<LinkedModelInfo> GetLinkedModels(Document doc);

        List<LinkedLevelInfo> GetLinkedLevels(Document doc, ElementId linkInstanceId);

        List<string> GetUserWorksetNames(Document doc);

        /// <summary>
        /// Apply and RenameLevels take the same LevelApplyChange items; StretchExisting takes its
        /// own change type.
        /// </summary>
        List<LevelOperationResult> Apply(Document doc, IReadOnlyList<LevelApplyChange> changes);

        List<LevelOperationResult> StretchExisting(
            Document doc,
            IReadOnlyList<LevelStretchChange> changes);

        List<LevelOperationResult> RenameLevels(
            Document doc,
            IReadOnlyList<LevelApplyChange> changes);
    }

    /// <summary>
    /// Resultado de una operación sobre un nivel.
    /// </summary>
    public enum LevelResultKind
    {
        Created,
        Updated,
        Skipped,
        Warning,
        Error
    }
}
