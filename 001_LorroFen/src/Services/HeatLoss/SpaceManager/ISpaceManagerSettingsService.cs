/*
 * Loads and saves the space manager's settings object.
 */
#region Namespaces
using LorroFen.Core.SpaceManager;
#endregion

namespace LorroFen.Services.HeatLoss.SpaceManager
{
    public interface ISpaceManagerSettingsService
    {
        SpaceManagerSettings Load();
        void Save(SpaceManagerSettings settings);
    }
}
