/*
 * Gets, saves and supplies a default configuration of grouping rules.
 */
#region Namespaces
using LorroFen.Models.GALVODOR.Grouping;
#endregion

namespace LorroFen.Services.GALVODOR.Grouping
{
    public interface IConfigurationService
    {
        GroupingRulesConfig GetConfig();
        void SaveConfig(GroupingRulesConfig config);
        GroupingRulesConfig GetDefaultConfig();
    }
}
