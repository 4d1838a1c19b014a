/*
 * Orders the runs of a run graph into one walking sequence. A breadth-first pass over
 * graph.Adjacent splits the runs into connected networks. Each network then gets a starting end,
 * and the networks are sorted by that end's distance to the origin, then by run index. Each
 * network is walked depth-first from its start. The visited set is shared by every walk, so each
 * run appears exactly once in the result.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.AutoDimension
{
    /// <summary>
    /// Orders the runs of a run graph for walking: each connected network depth-first from its
    /// starting end, the network nearest the origin first.
    /// </summary>
    public static class NetworkWalker
    {
        /// <summary>Runs of each component, outward from its endpoint nearest the start.</summary>
        public static List<Run> Order(RunGraph graph, Vec2 origin)
        {
            var ordered = new List<Run>();
            var visited = new HashSet<Run>();

            var networks = new List<List<Run>>();
            var seen = new HashSet<Run>();
            foreach (var run in graph.Runs)
                if (seen.Add(run))
                {
                    var net = new List<Run>();
                    var queue = new Queue<Run>();
                    queue.Enqueue(run);
                    while (queue.Count > 0)
                    {
                        var r = queue.Dequeue();
                        net.Add(r);
                        foreach (var (q, _) in graph.Adjacent[r])
                            if (seen.Add(q)) queue.Enqueue(q);
                    }
                    networks.Add(net);
                }

            var starts = networks
                .Select(net => Start(net, origin))
                .OrderBy(s => s.dist).ThenBy(s => s.run.Index);      // deterministic among ties
            foreach (var (first, firstT, _) in starts.ToList())
            {
                var stack = new Stack<(Run run, double enteredAt)>();
                stack.Push((first, firstT));
                while (stack.Count > 0)
                {
                    var (run, enteredAt) = stack.Pop();
                    // A run can be pushed by several neighbours before it is popped; only its
                    // first pop is kept.
                    if (!visited.Add(run)) continue;
                    ordered.Add(run);

                    // The far end is the end farther from where the walk entered: with T0 = 0, T1
                    // = 10 and entry at 2, far is 10.
                    double far = System.Math.Abs(enteredAt - run.T0) <= System.Math.Abs(enteredAt - run.T1)
                        ? run.T1 : run.T0;

                    var onward = graph.Adjacent[run].Where(x => !visited.Contains(x.Item1))
                                      .Select(x => (other: x.Item1, farAt: Vec2.Dot(x.Item2, run.Dir), pt: x.Item2))
                                      .OrderByDescending(x => System.Math.Abs(x.farAt - far))
                                      .ThenByDescending(x => x.other.Index);     // deterministic among ties
                    // The neighbour's entry coordinate is the junction point projected on its own
                    // direction.
                    foreach (var (other, _, pt) in onward) stack.Push((other, Vec2.Dot(pt, other.Dir)));
                }
            }
            return ordered;
        }

        /// <summary>The network's starting end: the free end nearest the origin, else the nearest
        /// end overall.</summary>
        private static (Run run, double t, double dist) Start(List<Run> net, Vec2 origin)
        {
            (Run run, double t, double dist)? best = null;
            bool bestFree = false;
            foreach (var r in net)
                foreach (var (t, free) in new[] { (r.T0, r.FreeAtT0), (r.T1, r.FreeAtT1) })
                {
                    double d = Vec2.Distance(r.PointAt(t), origin);
                    // A free end beats any non-free end whatever the distance. Ends with the same
                    // freedom compete on distance, and the first one seen wins ties.
                    if (!best.HasValue || (free && !bestFree) || (free == bestFree && d < best.Value.dist))
                    { best = (r, t, d); bestFree = free; }
                }
            // Never empty here, since every network holds at least its seed run.
            return best.Value;
        }
    }
}
