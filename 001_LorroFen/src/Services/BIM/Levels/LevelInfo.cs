/*
 * Mutable snapshot of one level's properties: id (InvalidElementId until set), name, workset,
 * elevation in meters, and story, pin and monitoring flags.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Services.BIM.Levels;

public sealed class LevelInfo
{
    public ElementId Id { get; set; } = ElementId.InvalidElementId;
    public string Name { get; set; } = string.Empty;
    public string WorksetName { get; set; } = string.Empty;
    public double ElevationMeters { get; set; }
    public bool IsBuildingStory { get; set; }
    public bool IsPinned { get; set; }
    public bool IsMonitoring { get; set; }
}
