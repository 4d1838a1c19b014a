/*
 * Loads and saves the levels tool's settings object.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Services.BIM.Levels
{
    public interface ILevelsSettingsService
    {
        LevelsSettings Load();

        void Save(LevelsSettings settings);
    }
}
