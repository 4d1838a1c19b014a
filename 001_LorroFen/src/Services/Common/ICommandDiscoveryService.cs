using System.Collections.Generic;
using Autodesk.Revit.UI;
using LorroFen.Models.Common;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Descubre comandos nativos de Revit disponibles en la instalación actual.
    /// </summary>
    public interface ICommandDiscoveryService
    {
        /// <summary>
        /// Devuelve el catálogo de comandos disponibles, agrupados.
        /// </summary>
        List<RevitCommandGroup> GetAvailableCommands(UIApplication app);

        /// <summary>
        /// Devuelve un comando por su identificador exacto.
        /// </summary>
        RevitCommandItem FindCommand(string commandId);
    }
}
