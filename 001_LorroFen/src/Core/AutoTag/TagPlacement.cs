/*
 * Describes one tag's final placement: mode, centre, rotation, head point, optional leader end,
 * elbow and attach points, size, cost and collision count.
 */
namespace LorroFen.Core.AutoTag;

public sealed class TagPlacement
{
    public long ElementId { get; set; }
    public PlacementMode Mode { get; set; }
    public Vec2 Center { get; set; }
    public double Angle { get; set; }
    public Vec2 Head { get; set; }
    public Vec2? LeaderEnd { get; set; }
    public Vec2? Elbow { get; set; }
    public Vec2? Attach { get; set; }
    public double TagWidth { get; set; }
    public double TagHeight { get; set; }
    public double Cost { get; set; }
    public int Collisions { get; set; }
}
