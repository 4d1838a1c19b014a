/*
 * Contract to load, save and supply default non-modelable configuration.
 */
using LorroFen.Models.GALVODOR.Nonmodelable;

namespace LorroFen.Services.GALVODOR.Nonmodelable;

public interface INonmodelableConfigService
{
    NonmodelableConfig Load();
    void Save(NonmodelableConfig config);
    NonmodelableConfig GetDefaults();
}
