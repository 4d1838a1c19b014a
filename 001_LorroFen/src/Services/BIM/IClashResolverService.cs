using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using LorroFen.Models.BIM.ClashResolver;

namespace LorroFen.Services.BIM
{
    /// <summary>
    /// Servicio Revit de la herramienta Clash Resolver.
    /// </summary>
    public interface IClashResolverService
    {
        /// <summary>
        /// Carga los comandos del archivo indicado y devuelve además un recuento.
        /// </summary>
        (List<ClashCommand> commands, int instanceTestCount) LoadCommands(string filePath, Document doc);

        /// <summary>
        /// Returns whether the command was carried out.
        /// </summary>
        bool ExecuteCommand(ClashCommand command, Document doc);
        /// <summary>
        /// Shows the clash elements in a 3D view of the UI document.
        /// </summary>
        void ShowIn3D(ClashCommand command, UIDocument uiDoc);
    }
}
