using System.Collections.Generic;

using LorroFen.Core.LinkUpdater;
using LorroFen.Core.RevitServer;

namespace LorroFen.Services.BIM.LinkUpdater.RevitServer
{
    /// <summary>
    /// Navegador de Revit Server.
    /// </summary>
    public interface IRevitServerBrowser
    {
        /// <summary>
        /// Must be called before browsing so that requests use the given Revit version.
        /// </summary>
        void Configure(string revitVersion);

        IReadOnlyList<RevitServerEntry> GetServers();

        /// <summary>
        /// On failure this returns false and gives the reason in error.
        /// </summary>
        bool TryConnect(string host, out string error);

        /// <summary>
        /// Contenido de una carpeta, bajo demanda.
        /// </summary>
        RsFolderContents GetContents(string host, string folderPath, out string error);

        /// <summary>
        /// Precarga las subcarpetas de una carpeta.
        /// </summary>
        void PrefetchChildren(string host, string folderPath);

        /// <summary>
        /// Escanea una carpeta entera del servidor.
        /// </summary>
        IReadOnlyList<ScannedFile> ScanFolder(
            string host,
            string folderPath,
            bool recursive,
            System.Action<string> progress,
            System.Func<bool> isCancelled,
            out string error);
    }
}
