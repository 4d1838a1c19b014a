/*
 * Groups the scene's plan curves into runs: chains of connected curves of the same kind that lie
 * on one line within the angle and offset tolerances. Curves of disabled kinds are ignored, and
 * risers and curves shorter than the line tolerance are set aside in Risers. A union-find over
 * connector neighbours merges collinear curves. Each group becomes a Run with a direction, a
 * normal offset C, extents T0–T1, interior joints and free-end flags. Runs are then linked into an
 * adjacency graph, which looks through risers to reach the run on the far side.
 */
namespace LorroFen.Core.AutoDimension;

/// <summary>Граф прогонов видимой системы автоматического размера.</summary>
public sealed class RunGraph
{
    public List<Run> Runs { get; } = new();

    /// <summary>Из какого прогона взята кривая по её id.</summary>
    public Dictionary<long, Run> RunOfCurve { get; } = new();

    /// <summary>Смежные прогоны и точка, где она примыкает к текущему.</summary>
    public Dictionary<Run, List<(Run Other, Vec2 Point)>> Adjacent { get; } = new();

    /// <summary>Стояки и кривые короче допуска, не вошедшие в прогоны.</summary>
    public List<SceneCurve> Risers { get; } = new();
}

/// <summary>
/// Собирает из кривых сцены прогоны: элементы одного направления,
/// которые продолжают друг друга по цепочке коннектора.
/// </summary>
public static class RunBuilder
{
    public static RunGraph Build(DimScene scene, DimSettings settings)
    {
        var graph = new RunGraph();

        var byId = new Dictionary<long, SceneCurve>();
        foreach (var c in scene.Curves)
        {
            if (settings.Enabled(c.Kind))
                byId[c.Id] = c;
        }

        // The parallel test compares the cross product of unit directions with this sine. With a
        // 2° tolerance sinTol ≈ 0.0349, so a 1° deviation (cross ≈ 0.0175) still counts as
        // parallel.
        double sinTol = Math.Sin(settings.AngleTolerance * Math.PI / 180.0);
        double tol = settings.LineTolerance;

        // Стояки и кривые короче допуска в прогоны не входят.
        var parent = new Dictionary<long, long>();
        var runCurves = new List<SceneCurve>();
        foreach (var c in byId.Values)
        {
            // A very short segment would give an unreliable normalized direction, so it is treated
            // like a riser and kept out of the union.
            if (c.IsRiser || Vec2.Distance(c.A, c.B) < tol)
            {
                graph.Risers.Add(c);
                continue;
            }
            runCurves.Add(c);
            parent[c.Id] = c.Id;
        }

        // Union-find lookup with path halving: each step repoints x at its grandparent, which
        // keeps the trees shallow. Only ids that have a parent entry may be passed in.
        long Find(long x)
        {
            while (parent[x] != x)
            {
                x = parent[x] = parent[parent[x]];
            }
            return x;
        }

        foreach (var c in runCurves)
        {
            foreach (long nId in c.NeighborsA.Concat(c.NeighborsB))
            {
                // Neighbours that are risers, short curves, of a disabled kind or absent from the
                // scene have no parent entry and are skipped.
                if (!parent.ContainsKey(nId)) continue;
                var n = byId[nId];
                if (n.Kind != c.Kind) continue;
                if (!SameLine(c, n, settings, sinTol, tol)) continue;

                long ra = Find(c.Id), rb = Find(n.Id);
                // The merge is symmetric, so a connected collinear pair ends up in one group
                // whichever curve is visited first.
                if (ra != rb) parent[ra] = rb;
            }
        }

        // Прогоны упорядочены по id: порядок групп есть часть вывода, а словарь его не даёт.
        var groups = runCurves
            .GroupBy(c => Find(c.Id))
            .Select(g => g.OrderBy(c => c.Id).ToList())
            .OrderBy(g => g[0].Id);

        foreach (var group in groups)
        {
            var first = group[0];
            // The direction comes from the lowest-id curve after Canonical(). Every projection
            // below (C, T0, T1, joints, free ends) uses it.
            var dir = (first.B - first.A).Canonical();
            var normal = dir.Perp();

            // C is the mean normal offset of the curve midpoints, Width is the widest member, and
            // the run is in scope if any member is. For example, members at offsets 10 and 10.2
            // give C = 10.1.
            var run = new Run
            {
                Index = graph.Runs.Count,
                Kind = first.Kind,
                Mode = settings.ModeOf(first),
                Dir = dir,
                Normal = normal,
                C = group.Average(c => (Vec2.Dot(c.A, normal) + Vec2.Dot(c.B, normal)) / 2),
                Width = group.Max(c => c.Width),
                InScope = group.Any(c => c.InScope)
            };
            run.Curves.AddRange(group);

            // Every endpoint is projected onto dir. Curves spanning 0–5 and 5–12 give {0, 5, 5,
            // 12}, so T0 = 0 and T1 = 12.
            var extents = group.SelectMany(c => new[] { Vec2.Dot(c.A, dir), Vec2.Dot(c.B, dir) }).ToList();
            run.T0 = extents.Min();
            run.T1 = extents.Max();

            foreach (double t in extents)
            {
                // Interior projections become joints, deduplicated within tol. In the example, the
                // two 5s give one joint at 5, while 0 and 12 are ends, not joints.
                if (t <= run.T0 + tol || t >= run.T1 - tol) continue;
                if (!run.Joints.Any(j => Math.Abs(j - t) < tol))
                    run.Joints.Add(t);
            }
            run.Joints.Sort();

            run.FreeAtT0 = EndIsFree(run, run.T0, byId);
            run.FreeAtT1 = EndIsFree(run, run.T1, byId);

            graph.Runs.Add(run);
            foreach (var c in group)
                graph.RunOfCurve[c.Id] = run;
        }

        foreach (var r in graph.Runs)
            graph.Adjacent[r] = new List<(Run, Vec2)>();

        // For each other run, only the first contact point found is kept; later contacts with the
        // same run are ignored.
        foreach (var r in graph.Runs)
        foreach (var c in r.Curves)
        {
            foreach (var (nId, point) in Neighbors(c, byId))
            {
                if (!graph.RunOfCurve.TryGetValue(nId, out var other)) continue;
                if (ReferenceEquals(other, r)) continue;
                if (graph.Adjacent[r].Any(x => ReferenceEquals(x.Other, other))) continue;
                graph.Adjacent[r].Add((other, point));
            }
        }

        return graph;
    }

    /// <summary>Прямые соседи кривой; сквозь вертикальные трубы идём дальше.</summary>
    private static IEnumerable<(long, Vec2)> Neighbors(SceneCurve c, Dictionary<long, SceneCurve> byId)
    {
        // Breadth-first walk that passes through risers while keeping the endpoint where it left
        // c. A run reached only through a vertical pipe is therefore still reported as adjacent at
        // that point.
        var seen = new HashSet<long> { c.Id };
        var queue = new Queue<(long, Vec2)>();
        foreach (long n in c.NeighborsA) queue.Enqueue((n, c.A));
        foreach (long n in c.NeighborsB) queue.Enqueue((n, c.B));

        while (queue.Count > 0)
        {
            var (nId, point) = queue.Dequeue();
            // Ids already visited or missing from byId (disabled kinds) are dropped. The seen set
            // also stops cycles between risers.
            if (!seen.Add(nId) || !byId.TryGetValue(nId, out var n)) continue;

            if (n.IsRiser)
            {
                foreach (long m in n.NeighborsA.Concat(n.NeighborsB))
                    queue.Enqueue((m, point));
                continue;
            }
            yield return (nId, point);
        }
    }

    private static bool SameLine(SceneCurve a, SceneCurve b, DimSettings s, double sinTol, double tol)
    {
        var da = (a.B - a.A).Normalized();
        var db = (b.B - b.A).Normalized();
        // The cross product of unit vectors is the sine of the angle between them, so this rejects
        // directions that differ by more than the tolerance. Reversed curves still pass because
        // sin 180° = 0.
        if (Math.Abs(Vec2.Cross(da, db)) > sinTol) return false;

        var normal = da.Perp();
        // Both endpoints of b must lie within tol of a's infinite line, measured along a's normal.
        // Parallel but offset pipes fail here.
        if (Math.Abs(Vec2.Dot(b.A - a.A, normal)) > tol) return false;
        if (Math.Abs(Vec2.Dot(b.B - a.A, normal)) > tol) return false;

        // В прогон с контуром не идут разные диаметры.
        var modeA = s.ModeOf(a);
        var modeB = s.ModeOf(b);
        // If either curve is measured by its edge, the widths must match within tol and the modes
        // must agree. Pairs where neither is Edge merge whatever their widths.
        if (modeA == MeasureMode.Edge || modeB == MeasureMode.Edge)
            return Math.Abs(a.Width - b.Width) <= tol && modeA == modeB;
        return true;
    }

    /// <summary>Конец свободен, если за ним нет соединённых кривых того же вида.</summary>
    private static bool EndIsFree(Run run, double t, Dictionary<long, SceneCurve> byId)
    {
        // Fixed one-unit tolerance for matching an endpoint to the run end, independent of
        // settings.LineTolerance.
        const double eps = 1.0;
        foreach (var c in run.Curves)
        {
            // The first curve touching t decides. The end is free only when none of that
            // endpoint's neighbours is in byId, so links to risers or short curves still make it
            // not free.
            if (Math.Abs(Vec2.Dot(c.A, run.Dir) - t) < eps)
                return !c.NeighborsA.Any(byId.ContainsKey);
            if (Math.Abs(Vec2.Dot(c.B, run.Dir) - t) < eps)
                return !c.NeighborsB.Any(byId.ContainsKey);
        }
        // No curve ends at t within eps, so the end defaults to free.
        return true;
    }
}
