using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Tests.RoomElevations;

public class ElevationGeometryTests
{
    // A 10 × 6 ft room walked counter-clockwise from the lower left corner.
    private static List<Segment2> Rectangle() =>
    [
        new(new Vec2(0, 0), new Vec2(10, 0)),
        new(new Vec2(10, 0), new Vec2(10, 6)),
        new(new Vec2(10, 6), new Vec2(0, 6)),
        new(new Vec2(0, 6), new Vec2(0, 0)),
    ];

    private static RoomContourPreview Preview(params DoorCandidate[] doors) =>
        new(Rectangle(), doors, StartCornerSource.TopLeft, new Vec2(1, 0), new Vec2(0, 1));

    [Fact]
    public void Recompute_WalksClockwise_FromTheTopLeftCorner_TheDoorWall_OrTheManualCorner()
    {
        // A 3 ft door just inside the bottom wall, leading into the room.
        var preview = Preview(new DoorCandidate(new Vec2(5, 0.2), 3, leadsToRoom: true));

        preview.Recompute(clockwise: true, StartCornerRule.TopLeft, null);
        Assert.Equal(new Vec2(0, 6), preview.Segments[0].P0);
        Assert.Equal(new Vec2(10, 6), preview.Segments[0].P1);
        Assert.Equal(StartCornerSource.TopLeft, preview.Source);

        // Walked clockwise, the bottom wall runs from (10, 0) to (0, 0), so the door wall starts
        // at (10, 0).
        preview.Recompute(clockwise: true, StartCornerRule.Entrance, null);
        Assert.Equal(new Vec2(10, 0), preview.Segments[0].P0);
        Assert.Equal(StartCornerSource.Entrance, preview.Source);

        // A manual point wins over the rule and snaps to the nearest corner: (0.3, 0.1) gives (0,
        // 0).
        preview.Recompute(clockwise: true, StartCornerRule.Entrance, new Vec2(0.3, 0.1));
        Assert.Equal(new Vec2(0, 0), preview.Segments[0].P0);
        Assert.Equal(StartCornerSource.Manual, preview.Source);

        var noDoor = Preview();
        // With no door, the entrance rule falls back to the top-left corner. Walking
        // counter-clockwise, (0, 0) comes next.
        noDoor.Recompute(clockwise: false, StartCornerRule.Entrance, null);
        Assert.Equal(new Vec2(0, 6), noDoor.Segments[0].P0);
        Assert.Equal(new Vec2(0, 0), noDoor.Segments[0].P1);
        Assert.Equal(StartCornerSource.TopLeftNoDoor, noDoor.Source);
    }

    [Fact]
    public void ShelfPacker_KeepsSlotsOffOccupiedViewports_AndWrapsRows()
    {
        var occupied = new Rect2(0, 7, 3, 10);
        var packer = new ShelfPacker(new Rect2(0, 0, 10, 10), 0.5, [occupied]);
        var slots = Enumerable.Range(0, 3).Select(i => new ViewportSlot { Order = i, Width = 4, Height = 3 }).ToList();

        // The first slot sits right of the occupied viewport, past the 0.5 gap: 3 + 0.5 + 4 / 2 =
        // 5.5. The next follows at 7.5 + 0.5 + 2 = 10. The third drops a row to 7 − 0.5 − 3 / 2 =
        // 5.
        var placed = packer.Pack(slots);

        Assert.Equal([new Vec2(5.5, 8.5), new Vec2(10, 8.5), new Vec2(2, 5)], placed.Select(s => s.Center));
        var rects = placed.Select(s => s.ToRect()).Append(occupied).ToList();
        // The occupied viewport is included, so the slots are checked against it as well as
        // against each other, with the same 0.5 gap.
        for (var i = 0; i < rects.Count; i++)
            for (var j = i + 1; j < rects.Count; j++)
                Assert.False(rects[i].IntersectsWith(rects[j], 0.5), $"{i} and {j} overlap");
    }

    [Fact]
    public void WallChains_StitchesAnLShape_AndMeetsTheShiftedFacesAtTheCorner()
    {
        var walls = new List<WallInput>
        {
            new() { Id = 1, A = new Vec2(0, 0), B = new Vec2(10, 0), Normal = new Vec2(0, 1), FaceOffset = 0.5 },
            new() { Id = 2, A = new Vec2(10, 0), B = new Vec2(10, 8), Normal = new Vec2(-1, 0), FaceOffset = 0.5 },
        };

        // Each face is shifted 0.5 along its wall's normal, putting the bottom face at y = 0.5 and
        // the right face at x = 9.5. The faces are trimmed to meet at (9.5, 0.5), and the chain
        // runs from wall 2 into wall 1.
        var chain = Assert.Single(WallChains.Build(walls, 0.01));

        Assert.False(chain.Closed);
        Assert.Equal([2L, 1L], chain.Faces.Select(f => f.BoundingElementId));
        Assert.Equal(new Vec2(9.5, 8), chain.Faces[0].P0);
        Assert.Equal(new Vec2(9.5, 0.5), chain.Faces[0].P1);
        Assert.Equal(new Vec2(9.5, 0.5), chain.Faces[1].P0);
        Assert.Equal(new Vec2(0, 0.5), chain.Faces[1].P1);
    }
}
