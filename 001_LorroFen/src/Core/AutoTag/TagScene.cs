/*
 * Describes the input to tag layout: an optional crop box, a scale, obstacles to avoid, targets to
 * tag and settings. Obstacles store their outline as a plain point list, which serializes as JSON,
 * and build a ConvexShape from it on request. Targets are either linear, with start, end and
 * width, or outlined, and derive a centre from whichever they are.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.AutoTag;

public sealed class TagScene
{
    public Box2? Crop { get; set; }
    public double Scale { get; set; } = 100.0;
    public List<SceneObstacle> Obstacles { get; set; } = new();
    public List<TagTarget> Targets { get; set; } = new();
    public TagLayoutSettings Settings { get; set; }
}

public sealed class SceneObstacle
{
    public ObstacleKind Kind { get; set; }
    public long SourceId { get; set; }
    public List<Vec2> Points { get; set; } = new();

    /// <summary>
    /// The parameterless constructor lets TagSceneJson rebuild obstacles from JSON, with the
    /// properties set after construction.
    /// </summary>
    public SceneObstacle() { }

    public SceneObstacle(ObstacleKind kind, long sourceId, IEnumerable<Vec2> points)
    {
        Kind = kind;
        SourceId = sourceId;
        Points = points.ToList();
    }

    /// <summary>
    /// The segment is thickened by half the width on each side, so width 2 gives a band reaching 1
    /// unit from the centreline.
    /// </summary>
    public static SceneObstacle Linear(long sourceId, Vec2 start, Vec2 end, double width)
        => new(ObstacleKind.ModelLinear, sourceId, ConvexShape.ThickSegment(start, end, width / 2.0).Points);

    public static SceneObstacle Rect(ObstacleKind kind, long sourceId, Box2 box)
        => new(kind, sourceId, ConvexShape.Rect(box).Points);

    public ConvexShape ToShape() => ConvexShape.FromConvexPoints(Points);
}

public sealed class TagTarget
{
    public long ElementId { get; set; }
    public int Priority { get; set; }
    public string Text { get; set; }
    public string Category { get; set; } = string.Empty;
    public TargetKind Kind { get; set; }
    public Vec2 Start { get; set; }
    public Vec2 End { get; set; }
    public double Width { get; set; }
    public List<Vec2> Outline { get; set; } = new();
    public double TagWidth { get; set; }
    public double TagHeight { get; set; }
    public bool CanRotate { get; set; } = true;
    public bool CanVertical { get; set; } = true;
    public bool AllowLeader { get; set; } = true;
    public Vec2 HeadOffset { get; set; }
    public bool LeaderOnly { get; set; }
    public LeaderMode? LeaderMode { get; set; }

    /// <summary>
    /// Linear targets use the segment midpoint, so (0,0)-(10,4) gives (5,2). Other targets use the
    /// centre of their outline's bounding box, and with no outline the default vector is returned.
    /// </summary>
    public Vec2 Center
    {
        get
        {
            if (Kind == TargetKind.Linear)
                return (Start + End) / 2.0;
            if (Outline.Count > 0)
                return Box2.FromPoints(Outline.ToArray()).Center;
            return default;
        }
    }
}
