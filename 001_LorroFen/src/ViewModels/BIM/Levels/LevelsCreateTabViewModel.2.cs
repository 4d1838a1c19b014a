/*
 * Lets the user build a list of new levels by hand, starting with one row. Each added row is
 * placed 3 m above the highest row, or above the highest existing level when there are no rows.
 * Its name is made unique against both the rows and the existing levels. Every add or removal
 * revalidates the rows.
 */
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.Levels;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.BIM.Levels;

/// <summary>
/// Вкладка ручного создания уровней.
/// </summary>
public partial class LevelsCreateTabViewModel : LevelsTabViewModelBase
{
    public LevelsCreateTabViewModel(
        Document doc,
        ILevelsService service,
        ILevelsSettingsService settingsService,
        LevelsSettings settings)
        : base(doc, service, settingsService, settings)
    {
        AddRow();
    }

    public override string ColumnsKey => "create";

    /// <summary>
    /// Добавляет строку с именем и отметкой выше уже имеющихся.
    /// </summary>
    [RelayCommand]
    private void AddRow()
    {
        var elevation = NextElevation();
        var usedNames = Rows.Select(r => r.Name).Concat(ExistingLevels.Select(l => l.Name)).ToList();
        var name = LevelPlanner.MakeUniqueName(SuggestName(), usedNames);

        var row = new LevelRowViewModel(name, elevation, Settings.DefaultWorkset, Settings.BuildingStoryByDefault, Settings.PinLevels);
        Rows.Add(row);
        Revalidate();
    }

    /// <summary>
    /// Убирает выбранные строки из списка.
    /// </summary>
    public void RemoveRows(System.Collections.Generic.IReadOnlyList<LevelRowViewModel> rows)
    {
        // Rows that are not in the list are skipped, and revalidation runs once after all
        // removals.
        foreach (var row in rows)
            Rows.Remove(row);
        Revalidate();
    }

    private double NextElevation()
    {
        // Rows take priority over existing levels. With rows at 0 and 3 m the next row goes at 6
        // m, even if an existing level sits at 12 m. With no rows and no levels the result is 0.
        if (Rows.Count > 0)
            return Rows.Max(r => r.ElevationMeters) + 3.0;
        if (ExistingLevels.Count > 0)
            return ExistingLevels.Max(l => l.ElevationMeters) + 3.0;
        return 0.0;
    }

    private string SuggestName()
    {
        // Example: 2 rows and 3 existing levels suggest "Уровень 6". Any name clash is handled by
        // MakeUniqueName in AddRow.
        var index = Rows.Count + ExistingLevels.Count + 1;
        return $"Уровень {index}";
    }
}
