using System;
using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry;

/// <summary>One wall handed to the stitcher. Normal is a unit vector pointing
/// into the room; FaceOffset is moved along it to reach the selected face
/// plane.</summary>
public sealed class WallInput
{
    public long Id { get; set; }
    public Vec2 A { get; set; }
    public Vec2 B { get; set; }
    public Vec2 Normal { get; set; }
    public double FaceOffset { get; set; }
}

/// <summary>One chain of connected walls: faces in wall order, with flag
/// Closed when the chain is a cycle.</summary>
public sealed class WallChain
{
    public List<WallInput> Walls { get; } = new();
    public List<Segment2> Faces { get; } = new();
    public bool Closed { get; set; }
}

/// <summary>
/// Stitch walls into chains using their original endpoints plus a tolerance,
/// and build each chain's faces by shifting its walls along their inward
/// normals and intersecting adjacent shifted lines.
/// </summary>
public static class WallChains
{
    /// <summary>Orient walls, link endpoint-to-endpoint within tolerance into
    /// directed chains, then walk from each wall no other wall leads into
    /// (open chains) and finally walk any remaining cycle (Closed = true).
    /// Every wall is used exactly once; an empty list yields an empty result.
    /// </summary>
    public static List<WallChain> Build(IReadOnlyList<WallInput> walls, double tolerance)
    {
        // Orient each wall so its inward normal lies to its right.
        var oriented = walls.Select(w =>
        {
            var tangent = new Vec2(-w.Normal.Y, w.Normal.X);
            // Tangent is the normal rotated 90 degrees counter-clockwise; a wall running against
            // it is swapped so each wall leaves from A and arrives at B.
            bool ccw = (w.B - w.A).Dot(tangent) >= 0;
            // A reversed wall is a new object; the caller's WallInput is never modified.
            return ccw ? w : new WallInput
            {
                Id = w.Id, A = w.B, B = w.A, Normal = w.Normal, FaceOffset = w.FaceOffset,
            };
        }).ToList();

        int n = oriented.Count;
        var next = new int[n];
        var via = new int[n];
        for (int i = 0; i < n; i++) { next[i] = via[i] = -1; }

        for (int i = 0; i < n; i++)
        {
            var succ = Enumerable.Range(0, n)
                .Where(j => j != i && oriented[i].B.DistanceTo(oriented[j].A) <= tolerance)
                .ToList();
            // A link is made only when exactly one wall starts near this end and nothing already
            // leads into it; junctions of three or more walls break the chain there.
            if (succ.Count == 1 && via[succ[0]] == -1) { next[i] = succ[0]; via[succ[0]] = i; }
        }

        var chains = new List<WallChain>();
        var used = new bool[n];
        for (int i = 0; i < n; i++)
            if (via[i] == -1 && !used[i]) chains.Add(Walk(oriented, next, used, i, false));
        for (int i = 0; i < n; i++)
            if (!used[i]) chains.Add(Walk(oriented, next, used, i, true));
        return chains;
    }

    private static WallChain Walk(
        List<WallInput> walls, int[] next, bool[] used, int start, bool closed)
    {
        var chain = new WallChain { Closed = closed };
        // The used check stops a cycle walk when it returns to its start.
        for (int i = start; i != -1 && !used[i]; i = next[i])
        {
            used[i] = true;
            chain.Walls.Add(walls[i]);
        }

        int m = chain.Walls.Count;
        for (int t = 0; t < m; t++)
        {
            var w = chain.Walls[t];
            var a = Shift(w.A, w);
            var b = Shift(w.B, w);
            // Endpoints shared with a neighbour move to the intersection of
            // the two face lines; open chain ends keep the raw shift.
            if (t > 0 || closed) a = Joint(chain.Walls[(t - 1 + m) % m], w, a);
            if (t < m - 1 || closed) b = Joint(w, chain.Walls[(t + 1) % m], b);
            chain.Faces.Add(new Segment2(a, b) { BoundingElementId = w.Id });
        }
        return chain;
    }

    private static Vec2 Shift(Vec2 p, WallInput w)
    {
        return new Vec2(
            p.X + w.Normal.X * w.FaceOffset,
            p.Y + w.Normal.Y * w.FaceOffset);
    }

    /// <summary>Intersection of the two walls' shifted (face-plane) lines;
    /// <paramref name="fallback"/> if they are near-parallel.</summary>
    private static Vec2 Joint(WallInput left, WallInput right, Vec2 fallback)
    {
        var pa = Shift(left.A, left);
        var da = (left.B - left.A).Normalized();
        var pb = Shift(right.A, right);
        var db = (right.B - right.A).Normalized();
        double cross = da.Cross(db);
        // Near-parallel neighbours, such as a straight wall split in two, have no stable
        // intersection, so the wall's own shifted point is kept.
        if (Math.Abs(cross) < 1e-6) return fallback;
        var diff = pb - pa;
        // Solves pa + da*t = pb + db*s for t using 2D cross products.
        double t = diff.Cross(db) / cross;
        return new Vec2(pa.X + da.X * t, pa.Y + da.Y * t);
    }
}
