/*
 * Plans chain dimensions for a scene and collects counts, reported curve ids and planned
 * dimensions into one DimPlanResult. Plan settles the runs that need no chain, then takes each
 * remaining seed in walk order, grows a bundle with Grow and strips dense series. It then calls
 * TryPlace repeatedly; TryPlace samples stations along the bundle and asks Build for the best
 * reference at each. Every committed chain is remembered in a shared list, so later stations keep
 * clear of parallel chains nearby. PlaceRisers runs after all runs, because whether a riser axis
 * is settled depends on the final positioned set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.AutoDimension
{
    // Runs are taken in walk order from the origin. Runs out of scope, excluded, already dimensioned or too short
    // are set aside first. Every other run grows into a bundle of nearby parallel runs, and each bundle gets one
    // chain against the best reference it can reach. Dense repeated series are reported instead of dimensioned,
    // and risers are placed last.
    public static class DimLayoutEngine
    {
        /// <summary>
        /// Number of distinct lines a close-spaced series needs before DenseMembers reports it; it
        /// is used for both runs and riser points.
        /// </summary>
        private const int DenseLines = 3;

        public static DimPlanResult Plan(DimScene scene, DimSettings s)
        {
            // The result is filled in place by every stage below, including PlaceRisers and
            // DimTextLayout.Place.
            var result = new DimPlanResult();
            RunGraph graph = RunBuilder.Build(scene, s);
            List<Run> queue = NetworkWalker.Order(graph, scene.Origin);
            // Angle tolerance in degrees turned into a sine; parallel tests compare the magnitude
            // of a cross product of two directions against it. For example, 1 degree gives about
            // 0.0175.
            double sinTol = Math.Sin(s.AngleTolerance * Math.PI / 180.0);

            // done holds runs needing no further work; positioned holds runs whose place is fixed
            // by a chain, so a stacked neighbour or a riser can rely on them.
            var done = new HashSet<Run>();
            var positioned = new HashSet<Run>();
            // Chains committed so far, read by TryPlace to space new stations away from them.
            var placed = new List<Placed>();
            var dimmedCurves = ExistingByCurve(scene);

            foreach (Run run in graph.Runs)
            {
                // The order of the branches matters: out-of-scope runs are dropped without being
                // counted, and the existing-dimension test comes before the length test, so a
                // short run that is already dimensioned counts as already, not short.
                if (!run.InScope) done.Add(run);
                else if (run.Curves.All(s.Excluded)) { done.Add(run); result.RunsExcluded++; }
                else if (run.Curves.Any(c => HasExisting(dimmedCurves, c.Id, run.Normal)))
                {
                    // Already-dimensioned runs also become positioned, so parallel runs stacked on
                    // them are counted as dimensioned in the next loop without a chain of their
                    // own.
                    done.Add(run);
                    positioned.Add(run);
                    result.RunsAlready++;
                    result.AlreadyDimensioned.AddRange(run.Curves.Select(c => c.Id));
                }
                else if (run.Length < s.MinRunLength)
                {
                    done.Add(run);
                    result.RunsShort++;
                    result.Short.AddRange(run.Curves.Select(c => c.Id));
                }
            }

            foreach (Run run in queue)
            {
                if (done.Contains(run)) continue;

                // A run stacked on any positioned run shares that run's dimension and adds no
                // chain.
                if (positioned.Any(p => Stacked(p, run, sinTol)))
                {
                    done.Add(run);
                    positioned.Add(run);
                    result.RunsDimensioned++;
                    continue;
                }

                (List<Run> bundle, List<Run> stacked) = Grow(run, graph.Runs, done, s, sinTol);

                // Runs of a dense repeated series are reported rather than dimensioned; stacked parallels beside
                // them go with them.
                HashSet<Run> dense = DenseMembers(bundle, s);

                if (dense.Count > 0)
                {
                    // dense is a subset of the bundle and stacked excludes bundle members, so no
                    // run is counted twice here.
                    foreach (Run r in dense.Concat(stacked.Where(x => dense.Any(d => Stacked(d, x, sinTol)))).ToList())
                    {
                        done.Add(r);
                        result.RunsDense++;
                        result.Dense.AddRange(r.Curves.Select(c => c.Id));
                    }

                    bundle = bundle.Where(r => !dense.Contains(r)).ToList();
                    // Stacked runs already reported as dense are dropped; the rest stay with the
                    // remaining bundle.
                    stacked = stacked.Where(x => !done.Contains(x)).ToList();
                    if (bundle.Count == 0) continue;
                }

                List<Run> part = bundle;
                List<Run> partStacked = stacked;

                // Each pass removes at least one run from part, because trying is never empty; the
                // guard caps a bundle at 100 chains.
                for (int guard = 0; part.Count > 0 && guard < 100; guard++)
                {
                    List<Run> trying = part;
                    Built built = TryPlace(trying, scene, s, sinTol, placed);

                    // When the whole bundle finds no reference, only the first remaining run is
                    // tried alone; if that fails too, just that run is marked as having no
                    // reference, and the rest retry in later passes.
                    if (built == null && trying.Count > 1)
                    {
                        trying = new List<Run> { part[0] };
                        built = TryPlace(trying, scene, s, sinTol, placed);
                    }
                    else if (built?.Dim != null && s.MaxChainSize > 0 && CurveLines(built.Dim) > s.MaxChainSize)
                    {
                        // A crowded chain keeps only the lines nearest its reference; the rest of the bundle is
                        // placed in a later pass.
                        double cr = built.Dim.Targets.First(x => x.Kind == TargetKind.Ref).Offset;
                        // If this narrower retry fails, these nearest runs are the ones reported
                        // as having no reference; a successful retry is not checked against
                        // MaxChainSize again.
                        trying = NearestLines(part, cr, s.MaxChainSize, s.LineTolerance);
                        built = TryPlace(trying, scene, s, sinTol, placed);
                    }

                    // Stacked runs follow the members they sit on. They are removed from
                    // partStacked even when this pass fails, yet they are not marked done, so the
                    // outer loop can still take them as seeds later.
                    List<Run> tryingStacked = partStacked.Where(x => trying.Any(p => Stacked(p, x, sinTol))).ToList();
                    part = part.Where(r => !trying.Contains(r)).ToList();
                    partStacked = partStacked.Where(x => !tryingStacked.Contains(x)).ToList();

                    if (built == null)
                    {
                        foreach (Run r in trying)
                        {
                            done.Add(r);
                            result.RunsNoReference++;
                            result.NoReference.AddRange(r.Curves.Select(c => c.Id));
                        }
                        continue;
                    }

                    // Commit ignores on-grid results, because those carry no dimension.
                    Commit(placed, trying[0].Dir, built);
                    foreach (Run r in trying.Concat(tryingStacked))
                    {
                        done.Add(r);
                        positioned.Add(r);
                        built.Dim?.CoveredCurves.AddRange(r.Curves.Select(c => c.Id));
                    }
                    // On-grid runs are counted separately and add no dimension to the result.
                    if (built.OnGrid) result.RunsOnGrid += trying.Count + tryingStacked.Count;
                    else { result.RunsDimensioned += trying.Count + tryingStacked.Count; result.Dimensions.Add(built.Dim); }
                }
            }

            // Runs only, because a riser axis is settled by the positioned set filled above.
            PlaceRisers(scene, s, graph, positioned, dimmedCurves, sinTol, result);

            if (scene.Text.Height > 0)
                DimTextLayout.Place(scene, s, result);

            return result;
        }

        /// <summary>
        /// Counts the curve targets only, leaving out the reference target, so MaxChainSize limits
        /// measured lines.
        /// </summary>
        private static int CurveLines(PlannedDimension d)
        {
            return d.Targets.Count(x => x.Kind == TargetKind.Curve);
        }

        // The runs on the count lines nearest the reference, nearest first. A run that shares a line already
        // taken adds no new line, so it rides along.
        private static List<Run> NearestLines(List<Run> bundle, double cr, int count, double tol)
        {
            var mags = new List<double>();
            var part = new List<Run>();
            foreach (Run r in bundle.OrderBy(r => Math.Abs(r.C - cr)))
            {
                // count is at least 1 when Plan calls this, so the nearest run is always taken.
                if (!mags.Any(c => Math.Abs(c - r.C) <= tol) && mags.Count >= count) break;
                if (!mags.Any(c => Math.Abs(c - r.C) <= tol)) mags.Add(r.C);
                part.Add(r);
            }

            return part;
        }

        /// <summary>
        /// A committed chain: the direction of its runs, its station T along them, and the span
        /// Lo..Hi of its target offsets across them, the reference included.
        /// </summary>
        private sealed class Placed
        {
            public Vec2 Dir;
            public double T, Lo, Hi;
        }

        private static void Commit(List<Placed> placed, Vec2 dir, Built built)
        {
            if (built.Dim == null) return;
            placed.Add(new Placed { Dir = dir, T = built.T, Lo = built.Dim.Targets.Min(x => x.Offset), Hi = built.Dim.Targets.Max(x => x.Offset) });
        }

        // Members of a series whose steps are all below MinChainStep; a series counts as dense once it holds at
        // least DenseLines steps. Lines within LineTolerance of each other share a step.
        private static HashSet<Run> DenseMembers(List<Run> bundle, DimSettings s)
        {
            var dense = new HashSet<Run>();
            // MinChainStep of zero or less turns the check off; fewer runs than DenseLines can
            // never form a dense series.
            if (s.MinChainStep <= 0 || bundle.Count < DenseLines) return dense;

            List<Run> sorted = bundle.OrderBy(r => r.C).ToList();
            var chain = new List<Run> { sorted[0] };
            // gapStep counts the distinct lines of the current chain, not its gaps, so DenseLines
            // 3 means two close gaps.
            int gapStep = 1;

            for (int i = 1; i <= sorted.Count; i++)
            {
                double gap = i < sorted.Count ? sorted[i].C - sorted[i - 1].C : double.MaxValue;
                // Within tolerance a run joins the current line and adds no step. This test comes
                // first, so it wins even when LineTolerance exceeds MinChainStep.
                if (gap <= s.LineTolerance)
                {
                    chain.Add(sorted[i]);
                    continue;
                }

                if (gap < s.MinChainStep)
                {
                    chain.Add(sorted[i]);
                    gapStep++;
                }
                else
                {
                    if (gapStep >= DenseLines) dense.UnionWith(chain);
                    // The chain closed by the sentinel pass starts no new chain.
                    if (i < sorted.Count) chain = new List<Run> { sorted[i] };
                    gapStep = 1;
                }
            }

            return dense;
        }

        // Existing lines' directions per curve, normalized — the covered test compares them either way.
        private static Dictionary<long, List<Vec2>> ExistingByCurve(DimScene scene)
        {
            var map = new Dictionary<long, List<Vec2>>();
            foreach (ExistingDimension ex in scene.Existing)
            {
                // A dimension over several curves is listed under each of them, so one curve can
                // collect several directions.
                foreach (long id in ex.CurveIds)
                {
                    if (!map.TryGetValue(id, out List<Vec2> dirs)) map[id] = dirs = new List<Vec2>();
                    dirs.Add(ex.Direction.Normalized());
                }
            }

            return map;
        }

        // A curve is covered when an existing dimension over it runs along the given direction.
        private static bool HasExisting(Dictionary<long, List<Vec2>> map, long id, Vec2 along)
        {
            // The absolute value of the dot product lets opposite senses match. Plan passes a
            // run's normal, so the existing dimension's direction must lie close to that normal.
            return map.TryGetValue(id, out List<Vec2> dirs) && dirs.Any(d => Math.Abs(Vec2.Dot(d, along)) > 0.985);
        }

        // A parallel run of the same kind lying within the pair's width and overlapping along the line shares the
        // line's dimension.
        private static bool Stacked(Run a, Run b, double sinTol)
        {
            if (a == b || a.Kind != b.Kind) return false;
            if (Math.Abs(Vec2.Cross(a.Dir, b.Dir)) > sinTol) return false;
            // The offsets across the runs may differ by at most the mean of their widths, but
            // never less than 1. For example, widths 200 and 100 allow offsets up to 150 apart.
            if (Math.Abs(a.C - b.C) > Math.Max(1.0, (a.Width + b.Width) / 2.0)) return false;
            // The two spans along the line must overlap by more than 1; runs that only touch at an
            // end are not stacked.
            return Math.Min(a.T1, b.T1) - Math.Max(a.T0, b.T0) > 1.0;
        }

        private static (double Lo, double Hi) Usable(Run r, DimSettings s)
        {
            // Each end is trimmed by EndOffset. A run from 0 to 1000 of length 1000 with EndOffset
            // 100 gives 100..900; a run too short for that collapses to its midpoint.
            return r.Length > 2 * s.EndOffset
                ? (r.T0 + s.EndOffset, r.T1 - s.EndOffset)
                : ((r.T0 + r.T1) / 2.0, (r.T0 + r.T1) / 2.0);
        }

        // Parallel runs of the same kind join the bundle, nearest first, while their usable span still overlaps
        // the span the bundle shares and they lie within the chain gap. Runs stacked on a member ride along.
        private static (List<Run> Bundle, List<Run> Stacked) Grow(Run seed, List<Run> all, HashSet<Run> done, DimSettings s, double sinTol)
        {
            var bundle = new List<Run> { seed };
            var stacked = new List<Run>();
            (double bLo, double bHi) = Usable(seed, s);

            // Candidates are fixed once, against the seed's kind and direction and the done set as
            // it stood on entry.
            var compatible = all.Where(r => r != seed && !done.Contains(r) && r.Kind == seed.Kind
                && Math.Abs(Vec2.Cross(r.Dir, seed.Dir)) <= sinTol).ToList();

            bool changed;
            do
            {
                changed = false;
                foreach (Run r in compatible)
                {
                    // Runs stacked on any member ride along; they neither narrow the shared span
                    // nor join the bundle.
                    if (!bundle.Contains(r) && !stacked.Contains(r) && bundle.Any(m => Stacked(m, r, sinTol)))
                    {
                        stacked.Add(r);
                        changed = true;
                    }
                }

                Run best = null;
                double bestGap = double.MaxValue, bestLo = 0, bestHi = 0;
                foreach (Run r in compatible)
                {
                    if (bundle.Contains(r) || stacked.Contains(r)) continue;
                    (double lo, double hi) = Usable(r, s);
                    double nLo = Math.Max(bLo, lo), nHi = Math.Min(bHi, hi);
                    // A candidate whose usable span misses the shared span is skipped; accepting
                    // one narrows the shared span to nLo..nHi.
                    if (nHi < nLo) continue;

                    // Clear distance from the nearest member, edge to edge; it is negative when
                    // the widths overlap.
                    double gap = bundle.Min(m => Math.Abs(r.C - m.C) - (r.Width + m.Width) / 2.0);
                    // At most one run joins per pass, the one with the smallest gap; on a tie the
                    // earlier run in the list stays, so the bundle grows nearest first.
                    if (gap > s.ChainGap || gap >= bestGap) continue;
                    best = r; bestGap = gap; bestLo = nLo; bestHi = nHi;
                }

                // Every change adds a run from the fixed candidate list, so the loop ends.
                if (best != null) { bundle.Add(best); bLo = bestLo; bHi = bestHi; changed = true; }
            }
            while (changed);

            return (bundle, stacked);
        }

        /// <summary>
        /// OnGrid with a null Dim means the bundle lies on a grid reference. Dist ranks results and
        /// includes the priority penalty from Build; T is the station the result was built at.
        /// </summary>
        private sealed class Built
        {
            public PlannedDimension Dim;
            public bool OnGrid;
            public double Dist;
            public int Hits;
            public double T;
        }

        private static Built TryPlace(List<Run> bundle, DimScene scene, DimSettings s, double sinTol, List<Placed> placed)
        {
            Vec2 dir = bundle[0].Dir;
            double lo = double.MinValue, hi = double.MaxValue;
            foreach (Run r in bundle)
            {
                (double rLo, double rHi) = Usable(r, s);
                lo = Math.Max(lo, rLo);
                hi = Math.Min(hi, rHi);
            }

            // An empty shared span means these runs cannot be measured at one station.
            if (hi < lo) return null;

            // Stations along the shared span, skipping joints and stations too close to a parallel chain already
            // placed nearby; with none left, every station is tried. A grid hit wins at once, otherwise fewer
            // annotation hits win, then a clearly shorter distance.
            double cLo = bundle.Min(r => r.C), cHi = bundle.Max(r => r.C);
            var joints = bundle.SelectMany(r => r.Joints).ToList();
            var bare = Stations(lo, hi).ToList();
            // A placed chain blocks a station only when it is parallel to this bundle, lies within
            // LineSpacing along the runs, and its offset span comes within ChainGap of this
            // bundle's lines.
            var offers = bare.Where(t => joints.All(j => Math.Abs(j - t) >= s.EndOffset)
                && placed.All(p => Math.Abs(Vec2.Cross(p.Dir, dir)) > sinTol || Math.Abs(p.T - t) >= s.LineSpacing
                    || p.Hi < cLo - s.ChainGap || p.Lo > cHi + s.ChainGap)).ToList();
            if (offers.Count == 0) offers = bare;

            Built best = null;
            double at = 0;
            foreach (double t in offers)
            {
                // Stations come middle first, so on equal hits and distance the station nearer the
                // middle keeps the lead.
                Built b = Build(bundle, t, scene, s, sinTol);
                if (b == null) continue;
                if (b.OnGrid) { best = b; at = t; break; }

                // Hits are compared before distance, so a station whose reference is off the
                // priority tier can still win by crossing fewer annotations.
                b.Hits = DimTextLayout.AnnotationHits(b.Dim, scene);
                if (best == null || b.Hits < best.Hits || (b.Hits == best.Hits && b.Dist < best.Dist - s.LineTolerance))
                { best = b; at = t; }
            }

            if (best != null) best.T = at;
            return best;
        }

        private static IEnumerable<double> Stations(double lo, double hi)
        {
            // Example with lo 100 and hi 900: 500 first, then 550, 450, 600, 400 and so on out to
            // 900 and 100, giving 17 stations. A span under 2 gives only its midpoint.
            double mid = (lo + hi) / 2;
            yield return mid;
            double half = (hi - lo) / 2;
            if (half < 1.0) yield break;
            for (int k = 1; k <= 8; k++)
            {
                double d = half * k / 8.0;
                yield return mid + d;
                yield return mid - d;
            }
        }

        private static Built Build(List<Run> bundle, double t, DimScene scene, DimSettings s, double sinTol)
        {
            Run seed = bundle[0];
            Vec2 dir = seed.Dir;
            // Seed direction and normal are used for the whole bundle, because every member is
            // parallel to the seed within the tolerance.
            Vec2 n = seed.Normal;

            var candidates = new List<(SceneRef Ref, double Cr, double Dist)>();
            foreach (SceneRef src in scene.Refs)
            {
                Vec2 seg = src.B - src.A;
                if (seg.Length < 1e-6) continue;

                Vec2 segDir = seg.Normalized();
                if (Math.Abs(Vec2.Cross(segDir, dir)) > sinTol) continue;

                double p = Vec2.Dot(src.A, dir), q = Vec2.Dot(src.B, dir);
                // The reference must reach the station along the runs, with LineTolerance of slack
                // at each end.
                if (t < Math.Min(p, q) - s.LineTolerance || t > Math.Max(p, q) + s.LineTolerance) continue;

                // The reference's offset across the runs is the mean of its two end offsets.
                double cr = (Vec2.Dot(src.A, n) + Vec2.Dot(src.B, n)) / 2.0;
                // Distance from the reference to the nearest run's edge, zero when the reference
                // lies inside a run's width.
                double dist = bundle.Min(b => Math.Max(0, Math.Abs(cr - b.C) - b.Width / 2.0));
                if (dist > s.MaxRefDistance) continue;

                candidates.Add((src, cr, dist));
            }

            // Grid references lying on a bundle line come first, then the priority tier, then distance, then key.
            IEnumerable<(SceneRef Ref, double Cr, double Dist)> ordered = candidates
                .OrderBy(c => c.Ref.Kind != RefKind.Grid || !bundle.Any(b => Math.Abs(MeasureAt(b, c.Cr, s) - c.Cr) <= s.OnRefTolerance) ? 1 : 0)
                .ThenBy(c => s.Priority == RefPriority.GridsFirst ? (c.Ref.Kind == RefKind.Grid ? 0 : 1)
                    : s.Priority == RefPriority.StructuresFirst ? (c.Ref.Kind == RefKind.Face ? 0 : 1) : 0)
                .ThenBy(c => c.Dist)
                .ThenBy(c => c.Ref.Key, StringComparer.Ordinal);

            foreach ((SceneRef src, double cr, double dist) in ordered)
            {
                // Each run is measured where it faces the reference; runs lying on the reference add no target.
                int onLines = 0;
                var targets = new List<PlannedTarget>();
                foreach (Run b in bundle)
                {
                    double at = MeasureAt(b, cr, s);
                    if (Math.Abs(at - cr) <= s.OnRefTolerance)
                    {
                        onLines++;
                        continue;
                    }

                    // A run whose measured point lies within LineTolerance of a target already
                    // taken adds nothing; the first run at that offset supplies the curve.
                    if (targets.Any(x => Math.Abs(x.Offset - at) <= s.LineTolerance)) continue;
                    // Side is the sign of the measured edge relative to the run's axis, so it is
                    // +1 or -1 for edge runs and 0 for axis runs.
                    targets.Add(new PlannedTarget { Kind = TargetKind.Curve, CurveId = b.CurveAt(t).Id,
                        Side = b.Mode == MeasureMode.Edge ? Math.Sign(at - b.C) : 0, Offset = at });
                }

                // Only a grid may coincide with a measured line; any other reference lying on a
                // run is passed over for the next one.
                if (onLines > 0 && src.Kind != RefKind.Grid) continue;

                if (targets.Count == 0)
                {
                    // Every run lies on this grid, so no chain is needed and the result carries no
                    // dimension.
                    if (onLines > 0)
                        return new Built { OnGrid = true, Dist = 0 };

                    continue;
                }

                // A measured line closer than MinRefGap to the reference rules that reference out.
                if (targets.Any(x => Math.Abs(x.Offset - cr) < s.MinRefGap)) continue;

                targets.Add(new PlannedTarget { Kind = TargetKind.Ref, RefKey = src.Key, Offset = cr });
                targets.Sort((a, b) => a.Offset.CompareTo(b.Offset));

                bool tooClose = false;
                for (int i = 1; i < targets.Count; i++)
                    if (targets[i].Offset - targets[i - 1].Offset < s.LineTolerance) tooClose = true;
                // Neighbouring offsets closer than LineTolerance rule out this reference.
                if (tooClose) continue;

                // The penalty is added to Dist, so in TryPlace any station whose reference is on
                // the priority tier beats it when hits are equal.
                double tier2 = s.Priority switch
                {
                    RefPriority.GridsFirst when src.Kind != RefKind.Grid => 1e9,
                    RefPriority.StructuresFirst when src.Kind != RefKind.Face => 1e9,
                    _ => 0,
                };

                return new Built
                {
                    Dist = (onLines > 0 ? 0.0 : dist) + tier2,
                    Dim = new PlannedDimension { Station = dir * t + n * seed.C, Normal = n, Targets = targets, RefKind = src.Kind, RefLabel = src.Label },
                };
            }

            return null;
        }

        // Where a run is measured against a reference: its axis, or an edge half its width off the axis.
        private static double MeasureAt(Run r, double cr, DimSettings s)
        {
            // Axis runs are measured on their axis, whatever the reference.
            if (r.Mode == MeasureMode.Axis) return r.C;
            // A reference exactly on the axis counts as lying on the positive side.
            int toward = cr >= r.C ? 1 : -1;
            int outward = s.Edge == EdgeSide.Near ? toward : -toward;
            // Example with C 1000, width 200 and the reference at 0: toward is -1, so Near
            // measures at 900 and the far setting measures at 1100.
            return r.C + outward * r.Width / 2.0;
        }

        // Risers meeting at one point, with the runs they connect to.
        private sealed class RiserPoint
        {
            public SceneCurve Curve;
            public Vec2 P;
            public double Width;
            public readonly List<long> Ids = new List<long>();
            public readonly HashSet<Run> Runs = new HashSet<Run>();
        }

        private static void PlaceRisers(DimScene scene, DimSettings s, RunGraph graph, HashSet<Run> positioned,
            Dictionary<long, List<Vec2>> existing, double sinTol, DimPlanResult result)
        {
            var risers = new List<RiserPoint>();
            var byId = scene.Curves.ToDictionary(c => c.Id);
            foreach (SceneCurve c in graph.Risers.Where(c => c.InScope && !s.Excluded(c)))
            {
                // A riser joins the first group whose point is within the larger of LineTolerance
                // and 5 of its A end; the group keeps the first riser's point, curve and width.
                RiserPoint p = risers.FirstOrDefault(x => Vec2.Distance(x.P, c.A) <= Math.Max(s.LineTolerance, 5.0));
                if (p == null)
                {
                    p = new RiserPoint { Curve = c, P = c.A, Width = c.Width };
                    risers.Add(p);
                }

                p.Ids.Add(c.Id);
                // The runs are added to a set, so a run reached through several risers is held
                // once.
                foreach (Run r in ConnectedRuns(c, byId, graph))
                    p.Runs.Add(r);
            }

            // With no risers, no riser counts change and result.Risers is left unset.
            if (risers.Count == 0) return;

            // Each point is measured along the nearest reference and across it. An axis is settled when a connected
            // run already placed measures that way or an existing dimension covers the point; a point with both axes
            // settled counts as positioned.
            var candidates = new List<(RiserPoint P, Vec2 Along)>();
            foreach (RiserPoint p in risers)
            {
                // With no usable reference, the axes fall back to x and y.
                Vec2 along = NearestRefDir(scene, p.P) ?? new Vec2(1, 0);
                foreach (Vec2 axis in new[] { along, along.Perp() })
                {
                    // A positioned run settles an axis when its normal lies within the tolerance
                    // of that axis; the check uses 1 - sinTol on the dot product.
                    bool settled = p.Runs.Any(r => positioned.Contains(r) && Math.Abs(Vec2.Dot(r.Normal, axis)) > 1.0 - sinTol)
                        || p.Ids.Any(id => HasExisting(existing, id, axis));

                    if (!settled) candidates.Add((p, axis));
                }

                // A point with both axes settled left no candidate, so it counts as positioned.
                if (!candidates.Any(n => n.P == p)) result.RisersPositioned++;
            }

            var pending = candidates.ToList();
            while (pending.Count > 0)
            {
                (RiserPoint P, Vec2 Dir) first = pending[0];
                pending.RemoveAt(0);

                var bundle = new List<(RiserPoint P, Vec2 Dir)> { first };
                for (bool grew = true; grew; )
                {
                    grew = false;
                    // A snapshot is iterated because matches are removed from pending; the two
                    // axes of one point are perpendicular, so they never share a group.
                    foreach ((RiserPoint P, Vec2 Dir) n in pending.ToList())
                    {
                        if (Math.Abs(Vec2.Cross(n.Dir, first.Dir)) > sinTol) continue;
                        // A candidate joins when its clear distance to any point already grouped
                        // is within ChainGap, so groups grow in chains.
                        if (!bundle.Any(g => Vec2.Distance(g.P.P, n.P.P) - (g.P.Width + n.P.Width) / 2.0 <= s.ChainGap)) continue;

                        bundle.Add(n);
                        pending.Remove(n);
                        grew = true;
                    }
                }

                // Each point becomes a zero-length axis run whose normal lies along the measured
                // axis, so Build measures across it like an ordinary run.
                Vec2 dir = first.Dir.Perp().Canonical();
                var runs = bundle.Select(g => new Run
                {
                    Kind = g.P.Curve.Kind, Mode = MeasureMode.Axis, Dir = dir, Normal = dir.Perp(),
                    C = Vec2.Dot(g.P.P, dir.Perp()), T0 = Vec2.Dot(g.P.P, dir), T1 = Vec2.Dot(g.P.P, dir), Width = g.P.Width,
                }).ToList();

                for (int i = 0; i < runs.Count; i++)
                    runs[i].Curves.Add(bundle[i].P.Curve);

                // Points of a dense series are reported rather than dimensioned; the rest keep their chain.
                HashSet<Run> dense = DenseMembers(runs, s);
                if (dense.Count > 0)
                {
                    for (int i = 0; i < runs.Count; i++)
                        if (dense.Contains(runs[i])) result.Dense.AddRange(bundle[i].P.Ids);

                    // The bundle must be filtered first, because its index i refers to the
                    // unfiltered runs list.
                    bundle = bundle.Where((b, i) => !dense.Contains(runs[i])).ToList();
                    runs = runs.Where(r => !dense.Contains(r)).ToList();
                    if (runs.Count == 0) continue;
                }

                // All runs here are zero-length, so their mean position along the runs is the
                // station.
                double t = runs.Average(r => r.T0);

                Built built = Build(runs, t, scene, s, sinTol);
                if (built == null)
                {
                    // A point is reported once even when both of its axes fail, because the check
                    // uses the id of its first riser, which NoReference already holds after the
                    // first failure.
                    foreach ((RiserPoint P, Vec2 Dir) b in bundle)
                        if (!result.NoReference.Contains(b.P.Curve.Id))
                        {
                            result.NoReference.AddRange(b.P.Ids);
                            result.RisersNoReference++;
                        }

                    continue;
                }

                // A group lying on a grid adds no dimension and is counted below as dimensioned.
                if (built.Dim != null)
                {
                    foreach ((RiserPoint P, Vec2 Dir) b in bundle)
                        built.Dim.CoveredCurves.AddRange(b.P.Ids);
                    result.Dimensions.Add(built.Dim);
                }
            }

            // Points with any dense id count as dense unless they are already reported as having
            // no reference.
            int denseCount = risers.Count(p => p.Ids.Any(result.Dense.Contains) && !p.Ids.Any(result.NoReference.Contains));
            // Dimensioned is whatever is left after the other three counts.
            result.RisersDimensioned = risers.Count - result.RisersPositioned - result.RisersNoReference - denseCount;
            result.Risers = risers.SelectMany(p => p.Ids).ToList();
        }

        // Runs reachable from a riser at its two ends: the runs it joins directly, plus the runs across any chain
        // of risers between them.
        private static IEnumerable<Run> ConnectedRuns(SceneCurve riser, Dictionary<long, SceneCurve> byId, RunGraph graph)
        {
            // Seen ids stop cycles and keep a curve from being visited twice; the riser itself is
            // marked at the start.
            var seen = new HashSet<long> { riser.Id };
            var queue = new Queue<SceneCurve>();
            queue.Enqueue(riser);
            while (queue.Count > 0)
            {
                SceneCurve curve = queue.Dequeue();
                foreach (long otherId in curve.NeighborsA.Concat(curve.NeighborsB))
                {
                    if (!seen.Add(otherId)) continue;

                    // The walk stops at a curve that belongs to a run; only riser neighbours are
                    // followed, and other curves are ignored.
                    if (graph.RunOfCurve.TryGetValue(otherId, out Run r))
                        yield return r;
                    else if (byId.TryGetValue(otherId, out SceneCurve other) && other.IsRiser)
                        queue.Enqueue(other);
                }
            }
        }

        private static Vec2? NearestRefDir(DimScene scene, Vec2 p)
        {
            SceneRef best = null;
            double bestDist = double.MaxValue;
            foreach (SceneRef src in scene.Refs)
            {
                Vec2 seg = src.B - src.A;
                double len2 = Vec2.Dot(seg, seg);
                if (len2 < 1e-9) continue;

                // Projection of the point onto the segment, clamped to its ends, so distance is
                // measured to the nearest point of the segment.
                double t = Math.Max(0, Math.Min(1, Vec2.Dot(p - src.A, seg) / len2));
                double dist = Vec2.Distance(p, src.A + seg * t);
                // On equal distance the earlier reference is kept.
                if (dist >= bestDist) continue;

                bestDist = dist;
                best = src;
            }

            // Null only when no reference has a non-degenerate segment.
            return best == null ? (Vec2?)null : (best.B - best.A).Canonical();
        }
    }
}
