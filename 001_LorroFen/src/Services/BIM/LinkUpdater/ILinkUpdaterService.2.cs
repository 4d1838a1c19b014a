using System.Collections.Generic;

using Autodesk.Revit.DB;

using LorroFen.Core.LinkUpdater;

namespace LorroFen.Services.BIM.LinkUpdater
{
    /// <summary>
    /// Dónde coloca Revit un enlace al añadirlo.
    /// </summary>
    public enum LinkPlacement
    {
        /// <summary>
        /// The placement value selects where a link is put when it is first added.
        /// </summary>
        Origin,
        Centered,
        Shared,
        Site
    }
}

namespace LorroFen.Services.BIM.LinkUpdater
{
    /// <summary>
    /// Operations that change links return results instead of throwing, so a batch can report each
    /// failure.
    /// </summary>
    public interface ILinkUpdaterService
    {
        List<LinkRowInfo> GetLinks(Document doc);

        /// <summary>
        /// Nombres de archivo con extensión siendo usados ya como enlace en el
        /// proyecto.
        /// </summary>
        HashSet<string> GetLinkedFileNames(Document doc);

        /// <summary>
        /// Si el proyecto está compartido.
        /// </summary>
        bool IsWorkshared(Document doc);

        /// <summary>
        /// Describes the host model itself, not its links.
        /// </summary>
        SelfModelInfo GetSelfModelInfo(Document doc);

        /// <summary>
        /// Nombres de los worksets de usuario del proyecto.
        /// </summary>
        List<string> GetUserWorksetNames(Document doc);

        /// <summary>
        /// Reads files from disk and does not touch the document.
        /// </summary>
        IReadOnlyList<ScannedFile> ScanFolder(string folder, bool includeSubfolders);

        /// <summary>
        /// With moveFromClosedWorkset set, a link on a closed workset is moved so that it can be
        /// reloaded.
        /// </summary>
        LinkOperationResult ReloadFromPath(Document doc, ElementId typeId, string newFullPath, bool moveFromClosedWorkset = false);

        /// <summary>Texto de diagnóstico de coordenadas de los tipos de enlace
        /// indicados.</summary>
        string DumpCoordinateDiagnostics(Document doc, IReadOnlyList<ElementId> typeIds);

        /// <summary>
        /// Returns one result for each change in the list.
        /// </summary>
        List<LinkOperationResult> ApplyWorksetAndPin(Document doc, IReadOnlyList<LinkApplyChange> changes);

        LinkOperationResult AddLink(
            Document doc,
            string fullPath,
            LinkPlacement placement,
            string worksetName,
            bool pinned);
    }
}
