using LorroFen.Config;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Persistencia de la configuración del menú radial.
    /// </summary>
    public interface IRadialMenuConfigService
    {
        /// <summary>
        /// Loads the radial menu configuration.
        /// </summary>
        RadialMenuConfig GetConfig();

        void SaveConfig(RadialMenuConfig config);
    }
}
