using LorroFen.Core.AutoTag;

namespace LorroFen.Tests.Marking;

public class TagLayoutEngineTests
{
    private static TagTarget Pipe(long id, double x0, double y, double x1, double tagWidth = 12, double tagHeight = 3)
        => new()
        {
            ElementId = id, Kind = TargetKind.Linear, Text = "Ø" + id,
            Start = new Vec2(x0, y), End = new Vec2(x1, y), Width = 0.5,
            TagWidth = tagWidth, TagHeight = tagHeight,
        };

    /// <summary>The four corners of a placed tag's text, turned by its angle about its centre.</summary>
    private static Vec2[] Corners(TagPlacement p)
    {
        Vec2 u = Vec2.FromAngle(p.Angle) * (p.TagWidth / 2);
        Vec2 v = Vec2.FromAngle(p.Angle).Perp() * (p.TagHeight / 2);
        return [p.Center - u - v, p.Center + u - v, p.Center + u + v, p.Center - u + v];
    }

    /// <summary>Separating-axis test of two convex quadrilaterals (touching does not count).</summary>
    private static bool Overlap(Vec2[] a, Vec2[] b)
    {
        foreach (Vec2[] poly in new[] { a, b })
        {
            for (int i = 0; i < poly.Length; i++)
            {
                Vec2 n = (poly[(i + 1) % poly.Length] - poly[i]).Perp();
                double aMin = a.Min(p => Vec2.Dot(p, n)), aMax = a.Max(p => Vec2.Dot(p, n));
                double bMin = b.Min(p => Vec2.Dot(p, n)), bMax = b.Max(p => Vec2.Dot(p, n));
                if (aMax <= bMin + 1e-6 || bMax <= aMin + 1e-6) return false;
            }
        }
        return true;
    }

    [Fact]
    public void Run_PlacesCloseParallelPipesWithoutOverlaps()
    {
        // Four pipes 2.5 mm apart on paper: a 3 mm tag beside one pipe reaches its neighbour, so
        // the engine has to use leaders or offsets to keep the texts apart.
        var scene = new TagScene
        {
            Crop = new Box2(-50, -50, 150, 60),
            Targets = { Pipe(1, 0, 0, 100), Pipe(2, 0, 2.5, 100), Pipe(3, 0, 5, 100), Pipe(4, 0, 7.5, 100) },
            Obstacles = { SceneObstacle.Rect(ObstacleKind.Annotation, 99, new Box2(40, 9, 60, 14)) },
        };

        TagLayoutResult result = new TagLayoutEngine(new TagLayoutSettings()).Run(scene);

        Assert.Equal([1L, 2L, 3L, 4L], result.Placements.Select(p => p.ElementId).Order());
        Assert.Empty(result.Unplaced);
        Assert.Empty(result.Dropped);
        Assert.Equal(0, result.ConflictCount);
        var texts = result.Placements.Select(Corners).ToList();
        for (int i = 0; i < texts.Count; i++)
        {
            for (int j = i + 1; j < texts.Count; j++)
                Assert.False(Overlap(texts[i], texts[j]), $"tags {i} and {j} overlap");
            Assert.False(Overlap(texts[i], [new(40, 9), new(60, 9), new(60, 14), new(40, 14)]), $"tag {i} covers the note");
        }
        // A leader, where drawn, starts on its own pipe.
        foreach (TagPlacement p in result.Placements.Where(p => p.LeaderEnd.HasValue))
        {
            TagTarget t = scene.Targets.Single(t => t.ElementId == p.ElementId);
            Assert.Equal(t.Start.Y, p.LeaderEnd!.Value.Y, 6);
        }
    }

    [Fact]
    public void Run_ReportsTargetsItCannotPlace()
    {
        // A tag with no size, and a pipe shorter than its tag that may not take a leader.
        var blank = Pipe(1, 0, 0, 100, tagWidth: 0);
        var shortPipe = Pipe(2, 0, 20, 5);
        shortPipe.LeaderMode = LeaderMode.Never;
        var scene = new TagScene { Targets = { blank, shortPipe, Pipe(3, 0, 40, 100) } };

        TagLayoutResult result = new TagLayoutEngine().Run(scene);

        Assert.Equal([1L, 2L], result.Unplaced.Order());
        Assert.Equal(3, Assert.Single(result.Placements).ElementId);
    }
}
