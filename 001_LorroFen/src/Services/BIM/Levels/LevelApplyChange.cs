/*
 * Plain data carriers for level edits. One class describes creating or updating a level by name,
 * workset, elevation in meters, story flag and pin state. The other names a level and the two
 * endpoints it is stretched between.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Services.BIM.Levels;

/// <summary>Одно изменение уровня.</summary>
public sealed class LevelApplyChange
{
    /// <summary>
    /// Has no initializer, so it stays null until assigned, unlike the ids in the other level
    /// classes, which start as InvalidElementId.
    /// </summary>
    public ElementId ExistingLevelId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string WorksetName { get; set; } = string.Empty;
    public double ElevationMeters { get; set; }
    public bool IsBuildingStory { get; set; }
    public bool Pinned { get; set; }

    public bool RenameExisting { get; set; }
}

/// <summary>Протяжка уровня между точками <see cref="Start"/> и <see cref="End"/>.</summary>
public sealed class LevelStretchChange
{
    /// <summary>
    /// Start and End default to the origin, so an unfilled change holds no element and a
    /// zero-length span.
    /// </summary>
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public string Name { get; set; } = string.Empty;
    public XYZ Start { get; set; } = XYZ.Zero;
    public XYZ End { get; set; } = XYZ.Zero;
}
