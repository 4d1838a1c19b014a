using System;
using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry;

/// <summary>A door considered for the entrance-wall start corner.</summary>
public sealed class DoorCandidate
{
    public DoorCandidate(Vec2 point, double width, bool leadsToRoom)
    {
        Point = point;
        Width = width;
        LeadsToRoom = leadsToRoom;
    }

    public Vec2 Point { get; }
    public double Width { get; }
    public bool LeadsToRoom { get; }
}

/// <summary>Which corner a chain starts at and why.</summary>
public sealed class StartCornerResult
{
    public StartCornerResult(int index, StartCornerSource source)
    {
        Index = index;
        Source = source;
    }

    public int Index { get; }
    public StartCornerSource Source { get; }
}

/// <summary>
/// Pick the chain's start corner. EntranceWall starts at the wall nearest a
/// door; otherwise (or with no door close enough) the top-left-most corner,
/// reported as TopLeftNoDoor when EntranceWall found no door.
/// </summary>
public static class StartCornerResolver
{
    // Furthest a door may lie from a contour wall and still mark it; feet.
    public const double DoorToContourMaxFt = 3;

    /// <summary>Source order: manual > door-proximity (EntranceWall) > top-left; a rule
    /// with no matching door falls through to top-left. SkipShort last.</summary>
    public static StartCornerResult Resolve(
        IReadOnlyList<Segment2> segments,
        StartCornerRule rule,
        Vec2? manualStart,
        IReadOnlyList<DoorCandidate> doors,
        Vec2 right,
        Vec2 up)
    {
        // An empty contour still yields index 0 so callers get a result without a separate empty
        // check.
        if (segments.Count == 0) return new StartCornerResult(0, StartCornerSource.TopLeft);

        if (manualStart.HasValue)
        {
            int idx = NearestCorner(segments, manualStart.Value);
            // The manual pick snaps to the nearest segment start point, then moves forward past
            // short walls like every other source.
            return new StartCornerResult(SkipShort(segments, idx), StartCornerSource.Manual);
        }
        if (rule == StartCornerRule.Entrance)
        {
            int door = EntranceWall(segments, doors);
            // Entrance is reported only when a door lies within DoorToContourMaxFt of some wall.
            if (door >= 0) return new StartCornerResult(
                SkipShort(segments, door), StartCornerSource.Entrance);
            return new StartCornerResult(
                SkipShort(segments, TopLeftCorner(segments, right, up)),
                StartCornerSource.TopLeftNoDoor);
        }
        return new StartCornerResult(
            SkipShort(segments, TopLeftCorner(segments, right, up)),
            StartCornerSource.TopLeft);
    }

    public static int NearestCorner(IReadOnlyList<Segment2> segments, Vec2 point)
    {
        int best = 0;
        // Strict < keeps the lowest index among equally near corners.
        for (int i = 1; i < segments.Count; i++)
            if (segments[i].P0.DistanceTo(point) < segments[best].P0.DistanceTo(point))
                best = i;
        return best;
    }

    /// <summary>Index of the contour wall closest to the first door (doors leading
    /// into the room first, then widest) that lies within DoorToContourMaxFt of
    /// a wall. -1 if none.</summary>
    public static int EntranceWall(
        IReadOnlyList<Segment2> segments, IReadOnlyList<DoorCandidate> doors)
    {
        // OrderByDescending on a bool puts true first, so any door leading into the room outranks
        // a wider one that does not.
        foreach (var door in doors.OrderByDescending(d => d.LeadsToRoom)
                                  .ThenByDescending(d => d.Width))
        {
            int best = -1;
            // Starting at the limit means a wall counts only when strictly closer than
            // DoorToContourMaxFt.
            double bestDist = DoorToContourMaxFt;
            for (int j = 0; j < segments.Count; j++)
            {
                double d = DistanceToSegment(door.Point, segments[j]);
                if (d < bestDist) { best = j; bestDist = d; }
            }
            // The first door in priority order that reaches any wall decides; lower-priority doors
            // are never compared against it.
            if (best >= 0) return best;
        }
        return -1;
    }

    /// <summary>Corner closest to the chain's top-left extreme; right/up are
    /// normalized here. Near ties go to the upper corner (larger Dot(p,up)).</summary>
    public static int TopLeftCorner(IReadOnlyList<Segment2> segments, Vec2 right, Vec2 up)
    {
        // A near-zero axis falls back to world X or Y so the dot products below stay meaningful.
        right = right.LengthSquared < 1e-12 ? new Vec2(1, 0) : right.Normalized();
        up = up.LengthSquared < 1e-12 ? new Vec2(0, 1) : up.Normalized();

        double minRight = segments.Min(s => s.P0.Dot(right));
        double maxUp = segments.Max(s => s.P0.Dot(up));

        int best = 0;
        double bestScore = double.MaxValue;
        for (int i = 0; i < segments.Count; i++)
        {
            double dr = segments[i].P0.Dot(right) - minRight;
            double du = maxUp - segments[i].P0.Dot(up);
            // Score is squared distance from the ideal point (least right, most up); a corner at
            // both extremes scores 0.
            double score = dr * dr + du * du;
            // Strict-< with an absolute epsilon would let FP dust pick LL over
            // UL when one wall's two corners straddle the right-extreme line;
            // a score tie within epsilon defers to the upper corner.
            bool tieBreakUp = Math.Abs(score - bestScore) <= 1e-9
                              && du < maxUp - segments[best].P0.Dot(up);
            if (score < bestScore - 1e-9 || tieBreakUp)
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    // At most one lap: if every corner is short, start where we are.
    private static int SkipShort(IReadOnlyList<Segment2> segments, int index)
    {
        for (int k = 0; k < segments.Count; k++)
        {
            // Walks forward in chain order, wrapping, to the first segment with Skip None.
            int i = (index + k) % segments.Count;
            if (segments[i].Skip == SkipReason.None) return i;
        }
        return index;
    }

    private static double DistanceToSegment(Vec2 p, Segment2 s)
    {
        var ab = s.P1 - s.P0;
        double l2 = ab.LengthSquared;
        if (l2 < 1e-12) return p.DistanceTo(s.P0);
        // t is clamped to 0..1 so a door beyond a wall end measures to that endpoint, not to the
        // infinite line.
        double t = Math.Max(0, Math.Min(1, (p - s.P0).Dot(ab) / l2));
        return p.DistanceTo(s.P0 + ab * t);
    }
}
