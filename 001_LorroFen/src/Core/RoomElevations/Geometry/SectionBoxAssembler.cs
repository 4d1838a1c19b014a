using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry;

/// <summary>
/// Builds the section box for one wall elevation; all distances are feet.
/// </summary>
public static class SectionBoxAssembler
{
    /// <summary>
    /// Assemble one elevation's box. The view looks along -N at the wall and
    /// right = rotate90(N), which gives a right-hand basis. Depth: near plane
    /// at the origin (MinZ 0), far plane at WallOffset + FarClip; Side widens
    /// the box past both wall ends, Down/Up extend it below and above.
    /// </summary>
    public static SectionBoxSpec Build(
        Vec2 mid,
        Vec2 inwardNormal,
        double length,
        double height,
        SectionOffsets offsets,
        int faceNumber)
    {
        // Normalizing first keeps WallOffset a true distance in feet even when the caller passes a
        // non-unit normal; a zero normal has no direction to give.
        var n = inwardNormal.Normalized();
        var view = new Vec2(-n.X, -n.Y);              // looking at the wall
        var right = new Vec2(n.Y, -n.X);              // rotate90(N)
        // Example: mid (10,0), N (0,1), WallOffset 0.5 gives origin (10,0.5), so the near plane at
        // MinZ 0 sits half a foot inside the room.
        var origin = mid + n * offsets.WallOffset;    // offset into the room

        // Width is centred on the origin: a 12 ft wall with Side 1 gives MinX -7 and MaxX 7.
        return new SectionBoxSpec
        {
            Origin = origin,
            RightDir = right,
            ViewDir = view,
            FaceNumber = faceNumber,
            MinX = -length / 2 - offsets.Side,
            MaxX = length / 2 + offsets.Side,
            MinY = -offsets.Down,
            MaxY = height + offsets.Up,
            MinZ = 0,
            MaxZ = offsets.WallOffset + offsets.FarClip,
        };
    }
}
