using LorroFen.Core.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;

namespace LorroFen.Services.BIM.LinkUpdater
{
    /// <summary>
    /// Persistencia de la configuración de la herramienta.
    /// </summary>
    public interface ILinkUpdaterSettingsService
    {
        /// <summary>
        /// Settings are kept only on this computer, since no document is taken.
        /// </summary>
        LinkUpdaterSettings Load();

        void Save(LinkUpdaterSettings settings);
    }
}
