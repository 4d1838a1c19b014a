/*
 * Describes one row that maps a source level onto a target level picked from
 * AvailableTargetLevels, with LevelOption as the picker entry whose ToString returns its name for
 * display. Elevation arrives in feet and is converted to meters before formatting; selection and
 * target are the only observable, editable state.
 */
using LorroFen.Core.Levels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.SpaceManager;

public sealed class LevelOption
{
    public LevelOption(long id, string name, double elevationFeet)
    {
        Id = id;
        Name = name;
        ElevationFeet = elevationFeet;
    }

    public long Id { get; }
    public string Name { get; }
    public double ElevationFeet { get; }

    public override string ToString() => Name;
}

public partial class LevelMappingItem : ObservableObject
{
    public LevelMappingItem(
        long sourceLevelId,
        string sourceLevelName,
        double elevationFeet,
        int roomCount,
        int existingCount,
        System.Collections.Generic.IReadOnlyList<LevelOption> availableTargetLevels)
    {
        SourceLevelId = sourceLevelId;
        SourceLevelName = sourceLevelName;
        // Feet to meters by 0.3048 before formatting, so 10 ft is passed as 3.048.
        ElevationText = LevelElevationFormat.Format(elevationFeet * 0.3048);
        RoomCount = roomCount;
        ExistingCount = existingCount;
        AvailableTargetLevels = availableTargetLevels;
    }

    public long SourceLevelId { get; }
    public string SourceLevelName { get; }
    public string ElevationText { get; }
    public int RoomCount { get; }
    public int ExistingCount { get; }
    /// <summary>
    /// Zero or negative counts display an em dash instead of a number.
    /// </summary>
    public string ExistingText => ExistingCount > 0 ? ExistingCount.ToString() : "—";

    public System.Collections.Generic.IReadOnlyList<LevelOption> AvailableTargetLevels { get; }

    /// <summary>
    /// Not set by the constructor, so TargetLevel is null until assigned.
    /// </summary>
    [ObservableProperty] private LevelOption _targetLevel;
    /// <summary>
    /// Rows start selected.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
}
