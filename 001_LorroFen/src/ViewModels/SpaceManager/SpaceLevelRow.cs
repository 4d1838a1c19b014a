/*
 * Builds a display row for one level from its info and optional space statistics. Counts render as
 * text with a dash for zero, and the delete count shows only while the row is selected.
 */
using LorroFen.Core.Levels;
using LorroFen.Core.SpaceManager;
using LorroFen.Services.HeatLoss.SpaceManager;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.SpaceManager;

public partial class SpaceLevelRow : ObservableObject
{
    public SpaceLevelRow(SpaceLevelInfo level, LevelSpaceStats stats, bool isSelected)
    {
        LevelId = level.Id;
        Name = level.Name;
        ElevationText = LevelElevationFormat.Format(level.ElevationFeet * 0.3048);
        // Null stats make every count zero, so HasSpaces is false and each count text is a dash.
        Total = stats?.Total ?? 0;
        Unplaced = stats?.Unplaced ?? 0;
        Unbounded = stats?.Unbounded ?? 0;
        // Sets the field directly, so no change notification fires during construction.
        _isSelected = isSelected;
    }

    public long LevelId { get; }
    public string Name { get; }
    public string ElevationText { get; }

    public int Total { get; }
    public int Unplaced { get; }
    public int Unbounded { get; }

    public bool HasSpaces => Total > 0;

    public string TotalText => Dash(Total);
    public string UnplacedText => Dash(Unplaced);
    public string UnboundedText => Dash(Unbounded);

    /// <summary>
    /// Selected with ToDelete 3 gives "3"; unselected or zero gives an empty string.
    /// </summary>
    public string ToDeleteText => IsSelected && ToDelete > 0 ? ToDelete.ToString() : string.Empty;

    private static string Dash(int n) => n > 0 ? n.ToString() : "—";

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToDeleteText))]
    private int _toDelete;

    /// <summary>
    /// ToDeleteText depends on IsSelected too, so selection changes must re-raise it as well.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => OnPropertyChanged(nameof(ToDeleteText));
}
