/*
 * Outcome of one level operation: its kind, the affected level id (InvalidElementId by default),
 * name and free-text details.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Services.BIM.Levels;

public sealed class LevelOperationResult
{
    public LevelResultKind Kind { get; set; }
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public string Name { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
