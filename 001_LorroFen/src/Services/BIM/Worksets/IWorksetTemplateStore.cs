using LorroFen.Core.Worksets;

namespace LorroFen.Services.BIM.Worksets
{
    /// <summary>
    /// Estructura de worksets guardada en un archivo.
    /// </summary>
    public interface IWorksetTemplateStore
    {
        /// <summary>
        /// The folder used when no path has been remembered yet.
        /// </summary>
        string DefaultFolder { get; }

        /// <summary>
        /// Última ruta usada.
        /// </summary>
        string LastPath { get; }

        /// <summary>
        /// Load and Save take a full path, and Remember only records it as the last one used.
        /// </summary>
        WorksetTemplate Load(string path);

        void Save(string path, WorksetTemplate template);

        /// <summary>
        /// Apunta la ruta como última usada.
        /// </summary>
        void Remember(string path);
    }
}
