/*
 * Places tags for a scene of targets among obstacles. Each target gets a list of pre-built
 * candidates, priced in parallel against static obstacles and sorted by cost. A shared dynamic
 * index holds the placed tags' text and leaders, and it drives these passes in turn: greedy
 * placement, repeated best-response repair, ejection of single blockers, joint re-picking of
 * tangled pairs, then optional bundle stacks and column alignment. Every pass removes a target's
 * entries, prices alternatives and re-inserts what stays chosen, so chosen, entries and the
 * dynamic index must stay in step. Run reports placements with final costs, unplaced and dropped
 * targets, and per-stage timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// Активная раскладка. Каждый кандидат — *геометрически построенный артефакт*
    /// (площадка, колено, полка), поэтому геометрические правила выполняются
    /// построением, а не подгоняются. Всё остальное — тайбреки.
    ///
    /// Групповые проходы (стопки и «столбцы») не принимают решения сами по себе:
    /// предлагаемая раскладка группы сравнивается с текущей по суммарной стоимости
    /// и числу пересечений выводов и принимается, только если не хуже её.
    /// </summary>
    public sealed class TagLayoutEngine
    {
        /// <summary>
        /// Added to the half-sum of two tag heights when deciding whether two shelves are close
        /// enough in Y to share a column; for heights 3 and 5 the limit is 4 + 4 = 8 mm.
        /// </summary>
        private const double AlignDyExtraMm = 4;
        /// <summary>
        /// Cost of each hard hit (tag text over tag text or annotation, or text outside the crop)
        /// when text overlap is not allowed; on its own it is larger than the 900000 cap that
        /// DropFor puts on dropping a target.
        /// </summary>
        private const double HardPenalty = 1e6;
        /// <summary>
        /// Base price of leaving a target without a tag; DropFor scales it by priority.
        /// </summary>
        private const double DropCost = 100000;

        private readonly TagLayoutSettings _settings;
        /// <summary>
        /// Crowding map for the current Run, cleared or rebuilt at the start of every Run and read
        /// by EvaluateStatic.
        /// </summary>
        private DensityMap _density;

        /// <summary>
        /// A null argument falls back to default settings, so _settings is never null afterwards.
        /// </summary>
        public TagLayoutEngine(TagLayoutSettings settings = null) => _settings = settings ?? new TagLayoutSettings();

        public TagLayoutResult Run(TagScene scene)
        {
            var result = new TagLayoutResult();
            var clock = Stopwatch.StartNew();
            PlacementWeights w = _settings.Weights;
            // With AllowTextOverlap the hard penalty is zero, which disables ejection, lets
            // PickBest take a candidate from any non-empty list, and makes static text pricing
            // scan every obstacle instead of stopping at the first hard hit.
            double hard = _settings.AllowTextOverlap ? 0 : HardPenalty;
            // The cell size is shared by every static and dynamic index built in this Run.
            double cellSize = EstimateCellSize(scene);
            // Obstacles without points are skipped; each kept obstacle is turned into a shape
            // once, and the list is reused by every index built below.
            var shapes = scene.Obstacles.Where(o => o.Points.Count > 0)
                .Select(o => (shape: o.ToShape(), o.Kind, o.SourceId)).ToList();

            // Builds a fresh static index; owner -1 marks entries that belong to no target, which
            // the owner checks in later passes rely on.
            ShapeIndex MakeIndex()
            {
                var index = new ShapeIndex(cellSize);
                foreach ((ConvexShape shape, ObstacleKind kind, long sourceId) in shapes) index.Add(shape, kind, sourceId, -1);
                return index;
            }

            /// Статический индекс препятствий: один здесь — для групповых проходов,
            /// и по одному на каждый поток при оценке кандидатов. Плотность
            /// рассчитывается однократно здесь.
            var statics = MakeIndex();
            // Cleared first, so a map from an earlier Run is never used when crowding is off or
            // the scene has no obstacles.
            _density = null;
            if (w.Crowding > 0 && shapes.Count > 0)
            {
                // The map region is the union of all obstacle bounds, inflated by 50; the index
                // factory is handed over so the map can build its own index.
                Box2 region = shapes[0].shape.Bounds;
                foreach ((ConvexShape shape, _, _) in shapes) region = region.Union(shape.Bounds);
                _density = new DensityMap(region.Inflate(50), _settings.CrowdingCellMm, _settings.CrowdingRadiusMm, MakeIndex);
            }

            List<TagTarget> targets = scene.Targets;
            /// Кандидаты целей оцениваются независимо и параллельно: каждый поток видит
            /// только *статические* препятствия своего индекса.
            var candidates = new List<Candidate>[targets.Count];
            // Each worker thread gets its own index from MakeIndex as thread-local state, so no
            // two threads query one index; each body writes only its own slot of candidates.
            Parallel.For(0, targets.Count, () => MakeIndex(), (i, _, local) =>
            {
                List<Candidate> list = CandidateGenerator.Generate(targets[i], _settings);
                foreach (Candidate c in list) EvaluateStatic(c, targets[i], scene.Crop, local, w, hard);
                // Sorting by StaticCost ascending lets PickBest and Eject stop early once the
                // static cost alone reaches their current bound.
                candidates[i] = list.OrderBy(static c => c.StaticCost).ToList();
                return local;
            }, _ => { });
            for (int i = 0; i < targets.Count; i++)
            {
                // A target with no generated candidates is reported as unplaced and never enters
                // order, so it gets no placement and is not listed as dropped.
                if (candidates[i].Count == 0) result.Unplaced.Add(targets[i].ElementId);
            }
            // Each timing is read before Restart, so each value covers only its own stage.
            result.Timings.Add(new KeyValuePair<string, long>("кандидаты", clock.ElapsedMilliseconds));
            clock.Restart();

            // dynamics holds only placed tags' text and leaders, with the target index as owner;
            // chosen[i] null means dropped; entries[i] lists what Occupy inserted for i so it can
            // be taken out again.
            var dynamics = new ShapeIndex(cellSize);
            var chosen = new Candidate[targets.Count];
            var entries = new List<ShapeIndex.Entry>[targets.Count];
            var locked = new HashSet<int>();

            /// (1) Жадная расстановка.
            var order = Enumerable.Range(0, targets.Count)
                .Where(i => candidates[i].Count > 0 && !locked.Contains(i))
                .Select(i => (Index: i, Free: candidates[i].Count(c => c.StaticCollisions == 0)))
                .OrderByDescending(x => targets[x.Index].Priority)
                .ThenBy(x => x.Free == 0 ? 1 : 0).ThenBy(x => x.Free)
                .ThenBy(x => x.Index).Select(static x => x.Index).ToList();
            // Higher priority goes first; at equal priority, targets with at least one
            // collision-free candidate come before those with none, and fewer free candidates go
            // earlier, with index as the last tie-break. Example: free counts 3, 0, 1 for targets
            // 0, 1, 2 give the order 2, 0, 1. Each pick sees only the targets placed before it.
            foreach (int i in order)
            {
                chosen[i] = PickBest(i, candidates[i], dynamics, w, hard, DropFor(targets[i]), out _);
                entries[i] = Occupy(dynamics, i, targets[i], chosen[i]);
            }
            result.Timings.Add(new KeyValuePair<string, long>("жадная расстановка", clock.ElapsedMilliseconds));
            clock.Restart();

            /// (2) Улучшение: у каждой цели — лучший кандидат при остальных, один проход на цель.
            for (int pass = 0; pass < _settings.RepairPasses; pass++)
            {
                // Each pass re-picks every target against all the others; the loop ends after the
                // first pass with no change, or after RepairPasses passes.
                bool moved = false;
                foreach (int i in order)
                {
                    // The target's own entries are removed first so both its current and its
                    // alternative choice are priced against the others only.
                    foreach (ShapeIndex.Entry e in entries[i]) dynamics.Remove(e);
                    Candidate current = chosen[i];
                    double currentTotal = current == null
                        ? DropFor(targets[i])
                        : current.StaticCost + EvaluateDynamic(current, i, dynamics, w, hard, out _);
                    Candidate alternative = PickBest(i, candidates[i], dynamics, w, hard,
                        DropFor(targets[i]), out double altTotal);
                    // The 1e-9 margin keeps ties and rounding noise from counting as a move, so
                    // equal-cost alternatives cannot keep the passes going.
                    if (altTotal < currentTotal - 1e-9)
                    {
                        chosen[i] = alternative;
                        moved = true;
                    }
                    // Re-inserted whether or not the choice changed, keeping entries and dynamics
                    // in step.
                    entries[i] = Occupy(dynamics, i, targets[i], chosen[i]);
                }
                if (!moved) break;
            }
            result.Timings.Add(new KeyValuePair<string, long>("улучшение", clock.ElapsedMilliseconds));
            clock.Restart();

            /// (3) Выселение: цель без хорошего варианта двигает соседа, чей перевод
            /// разрешает эту коллизию. Работает только при жёстком штрафе (hard>0).
            for (int pass = 0; pass < 2; pass++) // обмен разгружает перегруженные окрестности
            {
                // At most two ejection passes, stopping early when a pass accepts no swap.
                if (!Eject(targets, candidates, chosen, entries, dynamics, w, hard, locked)) break;
            }
            result.Timings.Add(new KeyValuePair<string, long>("вытеснение", clock.ElapsedMilliseconds));
            clock.Restart();

            /// (4) Распутывание: вывод цели пересекает чужой вывод или подпись →
            /// обеим целям пары подбираются кандидаты заново, совместно.
            for (int pass = 0; pass < _settings.UntanglePasses; pass++)
            {
                // Up to UntanglePasses passes, stopping at the first pass with no accepted change.
                if (!Untangle(targets, candidates, chosen, entries, dynamics, w, hard, locked)) break;
            }
            result.Timings.Add(new KeyValuePair<string, long>("распутывание", clock.ElapsedMilliseconds));
            clock.Restart();

            if (_settings.StackBundles)
            {
                // Stacks run before columns: members of accepted stacks are added to locked and so
                // are skipped by AlignColumns.
                PlaceBundles(targets, chosen, entries, statics, dynamics, scene.Crop, w, hard, locked);
            }
            result.Timings.Add(new KeyValuePair<string, long>("стопки", clock.ElapsedMilliseconds));
            clock.Restart();

            if (_settings.AlignColumns)
            {
                AlignColumns(targets, chosen, entries, statics, dynamics, scene.Crop, w, hard, locked);
            }
            result.Timings.Add(new KeyValuePair<string, long>("столбцы", clock.ElapsedMilliseconds));
            clock.Restart();

            // Results follow order, so targets without candidates do not appear in Placements.
            foreach (int i in order)
            {
                Candidate c = chosen[i];
                TagTarget t = targets[i];
                if (c == null)
                {
                    result.Dropped.Add(t.ElementId);
                    continue;
                }
                // The final cost and collision count add the dynamic part against all other placed
                // tags; the target's own entries stay in the index but are skipped by owner.
                double extra = EvaluateDynamic(c, i, dynamics, w, hard, out int hits);
                result.Placements.Add(new TagPlacement
                {
                    ElementId = t.ElementId,
                    Mode = c.Mode,
                    Center = c.Center,
                    Angle = c.Angle,
                    Head = c.Center - t.HeadOffset.Rotate(c.Angle),
                    LeaderEnd = c.LeaderEnd,
                    Elbow = c.Elbow,
                    Attach = c.Attach,
                    TagWidth = t.TagWidth,
                    TagHeight = t.TagHeight,
                    Cost = c.StaticCost + extra,
                    Collisions = c.StaticCollisions + hits,
                });
            }
            return result;
        }

        // ---------------------------------------------------------------------
        // Столбцы: выноски одной стороны с близкими полками выравниваются по X.
        // ---------------------------------------------------------------------

        private void AlignColumns(List<TagTarget> targets, Candidate[] chosen, List<ShapeIndex.Entry>[] entries,
            ShapeIndex statics, ShapeIndex dynamics, Box2? crop, PlacementWeights w, double hard, HashSet<int> locked)
        {
            // Only leader placements with leader end, elbow and attach point, an angle within 1e-9
            // of zero and a nonzero side qualify; locked stack members are left out.
            var eligible = new List<int>();
            for (int i = 0; i < targets.Count; i++)
            {
                Candidate c = chosen[i];
                if (locked.Contains(i) || c == null || c.Mode != PlacementMode.Leader) continue;
                if (c.LeaderEnd.HasValue && c.Elbow.HasValue && c.Attach.HasValue
                    && Math.Abs(c.Angle) < 1e-9 && Side(c) != 0)
                {
                    eligible.Add(i);
                }
            }

            var parent = new Dictionary<int, int>();
            foreach (int i in eligible) parent[i] = i;
            // Union-find with path compression: Find returns the root and rewrites each visited
            // parent to point at it.
            int Find(int x) => parent[x] != x ? parent[x] = Find(parent[x]) : x;

            // Same-side pairs join when their attach points are within AlignDxMm in X and close
            // enough in Y; joins are transitive, so one group can span more than either limit end
            // to end.
            for (int a = 0; a < eligible.Count; a++)
            {
                for (int b = a + 1; b < eligible.Count; b++)
                {
                    int first = eligible[a];
                    int second = eligible[b];
                    Candidate ca = chosen[first];
                    Candidate cb = chosen[second];
                    if (Side(ca) != Side(cb)) continue;
                    double dx = Math.Abs(ca.Attach.Value.X - cb.Attach.Value.X);
                    double dy = Math.Abs(ca.Attach.Value.Y - cb.Attach.Value.Y);
                    if (dx <= _settings.AlignDxMm
                        && dy <= (targets[first].TagHeight + targets[second].TagHeight) / 2 + AlignDyExtraMm)
                    {
                        parent[Find(first)] = Find(second);
                    }
                }
            }

            // Only groups of two or more are tried.
            foreach (List<int> group in eligible.GroupBy(Find).Select(g => g.ToList()).Where(g => g.Count >= 2).ToList())
            {
                TryColumnOrSplit(group, targets, chosen, entries, statics, dynamics, crop, w, hard);
            }
        }

        /// <summary>Не вышло столбцом — группа делится по самому большому разрыву по Y.</summary>
        private void TryColumnOrSplit(List<int> members, List<TagTarget> targets, Candidate[] chosen,
            List<ShapeIndex.Entry>[] entries, ShapeIndex statics, ShapeIndex dynamics, Box2? crop, PlacementWeights w, double hard)
        {
            // A failed group of two stops here, since halves of one member cannot form a column.
            if (members.Count < 2 || TryColumn(members, targets, chosen, entries, statics, dynamics, crop, w, hard)) return;
            if (members.Count == 2) return;

            // Example: attach Ys 100, 96, 70, 66 have gaps 4, 26, 4; the widest is at k = 2,
            // giving halves {100, 96} and {70, 66}, each retried as a column and split again if it
            // fails.
            List<int> byY = members.OrderByDescending(m => chosen[m].Attach.Value.Y).ToList();
            int split = 1;
            // widest starts at MinValue so the first gap always sets split; split lies between 1
            // and count − 1, so both halves are non-empty and the recursion always shrinks.
            double widest = double.MinValue;
            for (int k = 1; k < byY.Count; k++)
            {
                double gap = chosen[byY[k - 1]].Attach.Value.Y - chosen[byY[k]].Attach.Value.Y;
                if (gap > widest)
                {
                    widest = gap;
                    split = k;
                }
            }
            TryColumnOrSplit(byY.Take(split).ToList(), targets, chosen, entries, statics, dynamics, crop, w, hard);
            TryColumnOrSplit(byY.Skip(split).ToList(), targets, chosen, entries, statics, dynamics, crop, w, hard);
        }

        /// <returns>Столбец принят.</returns>
        private bool TryColumn(List<int> members, List<TagTarget> targets, Candidate[] chosen,
            List<ShapeIndex.Entry>[] entries, ShapeIndex statics, ShapeIndex dynamics, Box2? crop, PlacementWeights w, double hard)
        {
            // Side comes from the first member, and AlignColumns groups only members with the same
            // side. Sorting by X times side puts the shelf least advanced toward that side first
            // and the farthest last; the trial columns are these two plus the median, duplicates
            // removed. Example: side −1 with X 40, 42, 45 orders them 45, 42, 40.
            int side = Side(chosen[members[0]]);
            List<double> xs = members.Select(m => chosen[m].Attach.Value.X).OrderBy(x => x * side).ToList();
            List<double> columns = new[] { xs[0], xs[xs.Count / 2], xs[xs.Count - 1] }.Distinct().ToList();

            foreach (int m in members)
            {
                // The group's shapes are removed so the baseline and each proposal are priced
                // without the old placement; GroupCost inserts whatever it prices itself.
                foreach (ShapeIndex.Entry e in entries[m]) dynamics.Remove(e);
            }
            double bestCost = GroupCost(members, m => chosen[m], targets, dynamics, w, hard, out int baseCrossings);
            Dictionary<int, Candidate> best = null;
            foreach (double columnX in columns)
            {
                Dictionary<int, Candidate> proposal = Propose(members, columnX, side, targets, chosen, statics, crop, w, hard);
                if (proposal == null) continue;
                double cost = GroupCost(members, m => proposal[m], targets, dynamics, w, hard, out int crossings);
                // A proposal wins only with no more leader crossings than the current layout and a
                // cost lower by more than 1e-9; best keeps the cheapest such proposal.
                if (crossings <= baseCrossings && cost < bestCost - 1e-9)
                {
                    bestCost = cost;
                    best = proposal;
                }
            }
            if (best != null)
            {
                foreach (int m in members) chosen[m] = best[m];
            }
            // Members are re-inserted with the accepted or the unchanged candidates either way.
            foreach (int m in members) entries[m] = Occupy(dynamics, m, targets[m], chosen[m]);
            return best != null;
        }

        /// <returns>Новые кандидаты группы с полками на <paramref name="columnX"/>, или null.</returns>
        private Dictionary<int, Candidate> Propose(List<int> members, double columnX, int side, List<TagTarget> targets,
            Candidate[] chosen, ShapeIndex statics, Box2? crop, PlacementWeights w, double hard)
        {
            // Members are ordered top-down by leader end Y (ties by attach Y) and take the
            // existing shelf Ys sorted top-down, so the highest leader end gets the highest slot.
            TagLayoutSettings s = _settings;
            List<int> order = members
                .OrderByDescending(m => chosen[m].LeaderEnd.Value.Y)
                .ThenByDescending(m => chosen[m].Attach.Value.Y).ToList();
            List<double> slots = members.Select(m => chosen[m].Attach.Value.Y).OrderByDescending(y => y).ToList();

            var ys = new double[order.Count];
            ys[0] = slots[0];
            // Each next shelf sits at its own slot or lower, keeping it at least pitch below the
            // one above after correcting for the difference in head offsets.
            for (int k = 1; k < order.Count; k++)
            {
                TagTarget above = targets[order[k - 1]];
                TagTarget below = targets[order[k]];
                double pitch = (above.TagHeight + below.TagHeight) / 2 + Math.Max(s.AlignGapMm, s.ClearanceMm) + 0.01;
                ys[k] = Math.Min(slots[k], ys[k - 1] + above.HeadOffset.Y - below.HeadOffset.Y - pitch);
            }
            // Example: two tags 4 high, max(gap, clearance) 2, head offsets 0: pitch 6.01; slots
            // 50 and 48 give ys 50 and 43.99; shift = 49 − 46.995 = 2.005, so the shelves land at
            // 52.005 and 45.995, centred on the old mean.
            double shift = slots.Average() - ys.Average();
            // 25 mm is used when no leader lengths are configured.
            double maxLeader = s.LeaderLengthsMm.Count > 0 ? s.LeaderLengthsMm.Max() : 25.0;
            double minSin = Math.Sin(s.MinLeaderToPipeAngleDeg * Math.PI / 180);

            var proposal = new Dictionary<int, Candidate>();
            for (int k = 0; k < order.Count; k++)
            {
                int m = order[k];
                TagTarget t = targets[m];
                Candidate current = chosen[m];
                Vec2 end = current.LeaderEnd.Value;
                Vec2 attach = new Vec2(columnX, ys[k] + shift);
                Vec2 leader = attach - new Vec2(side * s.ShelfMm, 0) - end;
                // The leader must run at least 0.5 toward the side, which also keeps its length at
                // least 0.5 before the division below.
                if (leader.X * side < 0.5) return null;
                double length = leader.Length;
                // The limit is the larger of 1.5 × the longest configured length and 1.2 × the
                // current leader; example: 20 and 30 give max(30, 36) = 36.
                if (length > Math.Max(maxLeader * 1.5, current.LeaderLength * 1.2)) return null;
                // For targets whose Kind is the default value, the leader must meet the target's
                // line at an angle whose sine is at least minSin; one failing member rejects the
                // whole column.
                if (t.Kind == default
                    && Math.Abs(Vec2.Cross(leader / length, (t.End - t.Start).Normalized())) < minSin)
                {
                    return null;
                }
                // Subtracting AlignmentBonus from the base cost lets an aligned column undercut
                // the members' separate choices.
                Candidate c = CandidateGenerator.LeaderTo(t, s, end, attach, side,
                    w.LeaderModePenalty + s.LeaderLengthCost(length) - w.AlignmentBonus);
                // Priced here against statics only; GroupCost adds the dynamic part.
                EvaluateStatic(c, t, crop, statics, w, hard);
                proposal[m] = c;
            }
            return proposal;
        }

        /// <summary>Суммарная стоимость группы при выбранных кандидатах и число пересечений их выводов с чужими.</summary>
        private static double GroupCost(List<int> members, Func<int, Candidate> pick, List<TagTarget> targets,
            ShapeIndex dynamics, PlacementWeights w, double hard, out int leaderCrossings)
        {
            // Callers must remove the members' own entries first. All picked shapes are inserted
            // together so each member is priced against the others, then removed before return,
            // leaving dynamics as found.
            var inserted = new List<ShapeIndex.Entry>();
            foreach (int m in members) inserted.AddRange(Occupy(dynamics, m, targets[m], pick(m)));

            double total = 0;
            leaderCrossings = 0;
            foreach (int m in members)
            {
                Candidate c = pick(m);
                // A null pick costs that target's drop price.
                if (c == null)
                {
                    total += DropFor(targets[m]);
                    continue;
                }
                total += c.StaticCost + EvaluateDynamic(c, m, dynamics, w, hard, out _);
                foreach (ConvexShape leader in c.Leaders)
                {
                    foreach (ShapeIndex.Entry e in dynamics.Query(leader.Bounds))
                    {
                        // Only leaders of another target count; a crossing between two members is
                        // seen from both sides and so counts twice.
                        if (e.Kind == ObstacleKind.Leader && e.Owner >= 0 && e.Owner != m && e.Shape.Intersects(leader))
                            leaderCrossings++;
                    }
                }
            }
            foreach (ShapeIndex.Entry e in inserted) dynamics.Remove(e);
            return total;
        }

        /// <summary>
        /// +1 when the shelf runs from the elbow toward larger X, −1 toward smaller X, 0 when
        /// either point is missing or both share X.
        /// </summary>
        private static int Side(Candidate c)
        {
            if (!c.Attach.HasValue || !c.Elbow.HasValue) return 0;
            return Math.Sign(c.Attach.Value.X - c.Elbow.Value.X);
        }

        /// <summary>
        /// Example: priority 0 gives 100000, priority 2 gives 300000, priority 10 is capped at
        /// 900000; negative priorities count as 0.
        /// </summary>
        private static double DropFor(TagTarget t) => Math.Min(DropCost * (1 + Math.Max(0, t.Priority)), 900000.0);

        // ---------------------------------------------------------------------
        // Выселение: цель без варианта вытесняет единственного соседа, чья подпись
        // мешает её кандидату. Обмен принимается, только если сумма стоимостей
        // обеих целей становится меньше, чем до него.
        // ---------------------------------------------------------------------
        private const int EjectCandidates = 40;

        /// <returns>Произошло ли хотя бы одно выгодное выселение.</returns>
        private static bool Eject(List<TagTarget> targets, List<Candidate>[] candidates, Candidate[] chosen,
            List<ShapeIndex.Entry>[] entries, ShapeIndex dynamics, PlacementWeights w, double hard, HashSet<int> locked)
        {
            // With overlaps allowed, PickBest drops a target only when it has no candidates, so
            // ejection has nothing to do.
            if (hard <= 0) return false;
            bool improved = false;
            for (int owner = 0; owner < targets.Count; owner++)
            {
                // Only dropped, unlocked targets that have candidates look for a blocker.
                if (chosen[owner] != null || candidates[owner].Count == 0 || locked.Contains(owner)) continue;
                int tried = 0;
                foreach (Candidate cand in candidates[owner])
                {
                    if (cand.StaticHard > 0) continue; // свои подписи и обрезка — забота тегов, не соседей
                    // Candidates are sorted by static cost, so once one reaches the drop price
                    // none after it can beat dropping.
                    if (cand.StaticCost >= DropFor(targets[owner])) break;
                    // At most 40 candidates that pass the two checks above are tried per target.
                    if (++tried > EjectCandidates) break;
                    // Only a candidate blocked by exactly one other tag's text is worth a swap;
                    // none or several blockers skip it.
                    int blocker = SingleTextBlocker(cand, owner, dynamics);
                    if (blocker < 0 || locked.Contains(blocker) || chosen[blocker] == null) continue;
                    foreach (ShapeIndex.Entry e in entries[blocker]) dynamics.Remove(e);
                    Candidate neighbor = chosen[blocker];
                    // before prices the owner as dropped plus the neighbour at its current place,
                    // with the neighbour's own entries removed.
                    double before = DropFor(targets[owner]) + neighbor.StaticCost + EvaluateDynamic(neighbor, blocker, dynamics, w, hard, out _);
                    // The owner is priced with the blocker absent, then inserted so the blocker's
                    // re-pick below has to avoid it.
                    double ownerCost = cand.StaticCost + EvaluateDynamic(cand, owner, dynamics, w, hard, out _);
                    List<ShapeIndex.Entry> ownerEntries = Occupy(dynamics, owner, targets[owner], cand);
                    Candidate newNeighbor = PickBest(blocker, candidates[blocker], dynamics, w, hard, DropFor(targets[blocker]), out double neighborCost);
                    // Accepted only if the pair's sum falls by more than 1e-9; the blocker may end
                    // up dropped if PickBest finds nothing below its drop price.
                    if (ownerCost + neighborCost < before - 1e-9)
                    {
                        chosen[owner] = cand;
                        entries[owner] = ownerEntries;
                        chosen[blocker] = newNeighbor;
                        entries[blocker] = Occupy(dynamics, blocker, targets[blocker], newNeighbor);
                        improved = true;
                        // After an accepted swap this owner tries no further candidates.
                        break;
                    }
                    // On rejection the index is restored: the owner's trial entries go and the
                    // neighbour's old candidate goes back in.
                    foreach (ShapeIndex.Entry e in ownerEntries) dynamics.Remove(e);
                    entries[blocker] = Occupy(dynamics, blocker, targets[blocker], neighbor);
                }
            }
            return improved;
        }

        /// <returns>Единственный перекрываемый подписью владелец текста, или -1.</returns>
        private static int SingleTextBlocker(Candidate c, int owner, ShapeIndex dynamics)
        {
            // Static obstacles have owner -1 and are ignored.
            int found = -1;
            foreach (ShapeIndex.Entry e in dynamics.Query(c.Halo.Bounds))
            {
                if (e.Owner < 0 || e.Owner == owner || e.Kind != ObstacleKind.TagText) continue;
                if (!e.Shape.Intersects(c.Halo)) continue;
                // A second distinct owner means more than one blocker.
                if (found >= 0 && found != e.Owner) return -1;
                found = e.Owner;
            }
            return found;
        }

        // ---------------------------------------------------------------------
        // Распутывание: пары целей, чьи выводы пересекают чужой вывод или подпись.
        // Для пары кандидаты подбираются заново в обоих порядках (сначала одна
        // цель, потом другая), и выигрывает вариант с меньшей суммарной ценой.
        // ---------------------------------------------------------------------

        /// <returns>Произошёл ли хотя бы один выгодный обмен.</returns>
        private static bool Untangle(List<TagTarget> targets, List<Candidate>[] candidates, Candidate[] chosen,
            List<ShapeIndex.Entry>[] entries, ShapeIndex dynamics, PlacementWeights w, double hard, HashSet<int> locked)
        {
            // Pairs come from leaders of placed, unlocked targets that cross another unlocked
            // target's leader or tag text.
            var pairs = new List<(int, int)>();
            var seen = new HashSet<long>();
            for (int i = 0; i < targets.Count; i++)
            {
                Candidate c = chosen[i];
                if (c == null) continue;
                foreach (ConvexShape leader in c.Leaders)
                {
                    foreach (ShapeIndex.Entry e in dynamics.Query(leader.Bounds))
                    {
                        if (e.Owner < 0 || e.Owner == i) continue;
                        if (e.Kind != ObstacleKind.Leader && e.Kind != ObstacleKind.TagText) continue;
                        if (locked.Contains(i) || locked.Contains(e.Owner) || !e.Shape.Intersects(leader)) continue;
                        int lo = Math.Min(i, e.Owner);
                        int hi = Math.Max(i, e.Owner);
                        // The sorted pair is packed into one long so a pair found from either side
                        // is stored once; (3, 7) becomes 3·2³² + 7.
                        if (seen.Add((long)lo << 32 | (uint)hi)) pairs.Add((lo, hi));
                    }
                }
            }

            bool improved = false;
            foreach ((int m, int n) in pairs)
            {
                // A pair handled earlier in this loop may have dropped one of them, so both are
                // checked again.
                if (chosen[m] == null || chosen[n] == null) continue;
                foreach (ShapeIndex.Entry e in entries[m]) dynamics.Remove(e);
                foreach (ShapeIndex.Entry e in entries[n]) dynamics.Remove(e);

                // current prices the pair as it stands, with both removed from the index and each
                // seen against the other.
                double current = PairCost(m, chosen[m], n, chosen[n], targets, dynamics, w, hard);
                Candidate bestM = chosen[m];
                Candidate bestN = chosen[n];
                double best = current;
                // In each order the first target re-picks with the other absent, then the second
                // re-picks with the first in place; the first's entries are removed again so
                // PairCost can insert each side itself.
                foreach ((int first, int second) in new[] { (m, n), (n, m) })
                {
                    Candidate firstPick = PickBest(first, candidates[first], dynamics, w, hard, DropFor(targets[first]), out _);
                    List<ShapeIndex.Entry> firstEntries = Occupy(dynamics, first, targets[first], firstPick);
                    Candidate secondPick = PickBest(second, candidates[second], dynamics, w, hard, DropFor(targets[second]), out _);
                    foreach (ShapeIndex.Entry e in firstEntries) dynamics.Remove(e);

                    Candidate forM = first == m ? firstPick : secondPick;
                    Candidate forN = first == m ? secondPick : firstPick;
                    double cost = PairCost(m, forM, n, forN, targets, dynamics, w, hard);
                    if (cost < best - 1e-9)
                    {
                        best = cost;
                        bestM = forM;
                        bestN = forN;
                    }
                }
                if (best < current - 1e-9)
                {
                    chosen[m] = bestM;
                    chosen[n] = bestN;
                    improved = true;
                }
                // Both are re-inserted with their new or old picks.
                entries[m] = Occupy(dynamics, m, targets[m], chosen[m]);
                entries[n] = Occupy(dynamics, n, targets[n], chosen[n]);
            }
            return improved;
        }

        private static double PairCost(int a, Candidate ca, int b, Candidate cb, List<TagTarget> targets,
            ShapeIndex dynamics, PlacementWeights w, double hard)
        {
            double total = 0;
            // Each side is priced with the other inserted and then removed, so dynamics is left as
            // found.
            foreach ((int self, Candidate c, int other, Candidate oc) in new[] { (a, ca, b, cb), (b, cb, a, ca) })
            {
                if (c == null) total += DropFor(targets[self]); // отказ в счёт
                else
                {
                    List<ShapeIndex.Entry> otherEntries = Occupy(dynamics, other, targets[other], oc);
                    total += c.StaticCost + EvaluateDynamic(c, self, dynamics, w, hard, out _);
                    foreach (ShapeIndex.Entry e in otherEntries) dynamics.Remove(e);
                }
            }
            return total;
        }

        private static Candidate PickBest(int owner, List<Candidate> list, ShapeIndex dynamics,
            PlacementWeights w, double hard, double dropCost, out double bestTotal)
        {
            // With hard > 0 the bound starts at the drop price, so null means no candidate beats
            // dropping.
            Candidate best = null;
            bestTotal = hard > 0 ? dropCost : double.MaxValue;
            foreach (Candidate c in list)
            {
                // The early exit relies on the list being sorted ascending by StaticCost.
                if (c.StaticCost >= bestTotal) break; // дальше только дороже
                double total = c.StaticCost + EvaluateDynamic(c, owner, dynamics, w, hard, out _);
                if (total < bestTotal)
                {
                    bestTotal = total;
                    best = c;
                }
            }
            return best;
        }

        /// <returns>Записи вставок (подпись и выводы), чтобы их снять.</returns>
        private static List<ShapeIndex.Entry> Occupy(ShapeIndex index, int owner, TagTarget t, Candidate c)
        {
            // A dropped target inserts nothing and gets an empty list.
            var inserted = new List<ShapeIndex.Entry>();
            if (c == null) return inserted; // сам себе честно отказал
            // Each entry keeps both the element id and the target index as owner; the owner lets
            // evaluations skip a target's own shapes.
            inserted.Add(index.Add(c.Text, ObstacleKind.TagText, t.ElementId, owner));
            foreach (ConvexShape shape in c.Leaders) inserted.Add(index.Add(shape, ObstacleKind.Leader, t.ElementId, owner));
            return inserted; // головы не участвуют в препятствиях
        }
        private void EvaluateStatic(Candidate c, TagTarget t, Box2? crop, ShapeIndex statics, PlacementWeights w, double hard)
        {
            // Starts from BaseCost; crowding adds its weight times the mean density over the halo
            // bounds.
            double cost = c.BaseCost;
            if (_density != null) cost += w.Crowding * _density.Mean(c.Halo.Bounds);
            int collisions = 0, hardHits = 0;
            // Text outside the crop counts as one collision and one hard hit.
            if (crop.HasValue && !c.Text.IsInside(crop.Value))
            {
                cost += w.OutsideCrop;
                collisions++;
                hardHits++;
            }
            // Priced against statics with no owner filter, so the target's own element is
            // recognised by element id; with hard > 0 text pricing stops at the first hard hit.
            cost += TextCost(c, t.ElementId, statics, -1, w, ref collisions, ref hardHits, stopOnHard: hard > 0);
            /// При жёстком попадании цена вывода уже ничего не решает — не тратим на неё время.
            if (hard <= 0 || hardHits == 0) cost += LeaderCost(c, t.ElementId, statics, -1, w);
            // Each hard hit is charged hard: two hits with hard 1e6 add 2e6; with overlaps allowed
            // they add nothing but are still counted in StaticHard.
            c.StaticCost = cost + hardHits * hard;
            c.StaticCollisions = collisions;
            c.StaticHard = hardHits;
        }

        private static double EvaluateDynamic(Candidate c, int owner, ShapeIndex dynamics, PlacementWeights w, double hard, out int collisions)
        {
            // Own shapes are skipped only through owner; pricing never stops early, and hard text
            // hits are charged in full.
            collisions = 0;
            int textHard = 0;
            double cost = TextCost(c, long.MinValue, dynamics, owner, w, ref collisions, ref textHard, stopOnHard: false)
                        + LeaderCost(c, long.MinValue, dynamics, owner, w)
                        + textHard * hard;
            return cost;
        }

        private static double TextCost(Candidate c, long ownElementId, ShapeIndex index, int owner, PlacementWeights w,
            ref int collisions, ref int hardHits, bool stopOnHard)
        {
            double cost = 0;
            foreach (ShapeIndex.Entry e in index.Query(c.Halo.Bounds))
            {
                if (owner >= 0 && e.Owner == owner) continue;
                // An entry from the target's own element is skipped entirely when InsideOwn is
                // set, otherwise tested against the text shape instead of the halo, so the halo
                // margin does not count against it.
                bool own = e.SourceId == ownElementId;
                if (own && c.InsideOwn) continue;
                if (!e.Shape.Intersects(own ? (ConvexShape)c.Text : c.Halo)) continue;
                collisions++;
                switch (e.Kind)
                {
                    // Text over tag text or an annotation is a hard hit; with stopOnHard the
                    // method returns at once, leaving cost and counts partial.
                    case ObstacleKind.TagText:
                        cost += w.TagOverTag; hardHits++;
                        if (stopOnHard) return cost;
                        break;
                    case ObstacleKind.Annotation:
                        cost += w.TagOverAnnotation; hardHits++;
                        if (stopOnHard) return cost;
                        break;
                    case ObstacleKind.Leader:
                        cost += w.TagOverLeader;
                        break;
                    case ObstacleKind.ModelSolid:
                        cost += w.TagOverSolid;
                        break;
                    default:
                        cost += w.TagOverLinear;
                        break;
                }
            }
            return cost;
        }

        private static double LeaderCost(Candidate c, long ownElementId, ShapeIndex index, int owner, PlacementWeights w)
        {
            // Each leader shape is checked separately, so an obstacle touched by two leader pieces
            // is charged twice; own-element and own-target entries are skipped.
            double cost = 0;
            foreach (ConvexShape g in c.Leaders)
                foreach (ShapeIndex.Entry e in index.Query(g.Bounds))
                {
                    if (owner >= 0 && e.Owner == owner) continue;
                    if (e.SourceId == ownElementId || !e.Shape.Intersects(g)) continue;
                    cost += e.Kind switch
                    {
                        ObstacleKind.TagText => w.LeaderOverTag,
                        ObstacleKind.Annotation => w.LeaderOverAnnotation,
                        ObstacleKind.Leader => w.LeaderOverLeader,
                        ObstacleKind.ModelSolid => w.LeaderOverSolid,
                        _ => w.LeaderOverLinear,
                    };
                }
            return cost;
        }

        /// <summary>Сторона ячейки сетки — половина средней ширины подписи (15 мм, если
        /// ширин нет), в пределах 5–60 мм.</summary>
        private static double EstimateCellSize(TagScene scene)
        {
            // Example: mean width 30 gives 15; mean 8 gives 4, raised to 5; 150 gives 75, cut to
            // 60; no widths gives 7.5.
            List<double> widths = scene.Targets.Where(static t => t.TagWidth > 0).Select(static t => t.TagWidth).ToList();
            double typical = widths.Count > 0 ? widths.Average() : 15.0;
            return Math.Max(5.0, Math.Min(60.0, typical * 0.5));
        }

        // ---------------------------------------------------------------------
        // Стопки: сестринские проекции жил, каждая ― на своей полке
        // ---------------------------------------------------------------------

        private const double BundleParallelSin = 0.05;  // ~3 градуса
        /// <summary>
        /// Bundled pipes must overlap along their length by at least 30% of the shorter one.
        /// </summary>
        private const double BundleMinOverlap = 0.30;

        private void PlaceBundles(List<TagTarget> targets, Candidate[] chosen, List<ShapeIndex.Entry>[] entries,
            ShapeIndex statics, ShapeIndex dynamics, Box2? crop, PlacementWeights w, double hard, HashSet<int> locked)
        {
            // Larger bundles go first, and each later bundle is priced against the stacks already
            // accepted.
            foreach (List<int> bundle in FindBundles(targets).OrderByDescending(b => b.Count))
            {
                foreach (int m in bundle)
                {
                    // entries is null for targets that never had candidates.
                    if (entries[m] == null) continue;
                    foreach (ShapeIndex.Entry e in entries[m]) dynamics.Remove(e);
                }
                double currentCost = GroupCost(bundle, m => chosen[m], targets, dynamics, w, hard, out int currentCrossings);
                Dictionary<int, Candidate> stack = BestStack(bundle, targets, statics, dynamics, crop, w, hard, out _);
                bool accept = false;
                if (stack != null)
                {
                    double stackCost = GroupCost(bundle, m => stack[m], targets, dynamics, w, hard, out int stackCrossings);
                    // The allowance forgives LeaderOverLinear for each leg crossing a sibling
                    // pipe, plus StackPreference per member.
                    double allowance = w.LeaderOverLinear * SiblingPipeCrossings(bundle, stack, targets)
                                       + w.StackPreference * bundle.Count;
                    // A stack is accepted only if it does not add leader crossings and is not
                    // drop-level expensive. It may cost more than the current layout by at most
                    // the allowance. A member that never had candidates is reported unplaced, so
                    // its bundle keeps the current layout.
                    accept = stackCrossings <= currentCrossings && stackCost < DropCost && stackCost <= currentCost + allowance
                             && bundle.All(m => entries[m] != null);
                }
                foreach (int m in bundle)
                {
                    if (accept)
                    {
                        chosen[m] = stack[m];
                        locked.Add(m);
                    }
                    // Accepted members are locked; every member is re-inserted with the stack or
                    // its old choice.
                    entries[m] = Occupy(dynamics, m, targets[m], chosen[m]);
                }
            }
        }

        /// <returns>Сколько выводов стопки пересекают соседние трубы той же стопки.</returns>
        private static int SiblingPipeCrossings(List<int> bundle, Dictionary<int, Candidate> stack, List<TagTarget> targets)
        {
            // Sibling pipes are widened by half their Width; a leg crossing two siblings counts
            // twice.
            int crossings = 0;
            foreach (int m in bundle)
            {
                foreach (ConvexShape leader in stack[m].Leaders)
                {
                    foreach (int other in bundle)
                    {
                        if (other == m) continue;
                        TagTarget t = targets[other];
                        if (ConvexShape.ThickSegment(t.Start, t.End, t.Width / 2).Intersects(leader)) crossings++;
                    }
                }
            }
            return crossings;
        }

        private List<List<int>> FindBundles(List<TagTarget> targets)
        {
            TagLayoutSettings s = _settings;
            // Pipes here are targets of the default Kind that allow leaders, have a positive tag
            // width and nonzero length.
            List<int> pipes = Enumerable.Range(0, targets.Count)
                .Where(i => targets[i].Kind == default && targets[i].AllowLeader && targets[i].TagWidth > 0
                            && (targets[i].End - targets[i].Start).Length > 1e-6)
                .ToList();
            Dictionary<int, int> parent = pipes.ToDictionary(i => i, i => i);
            int Find(int x) => parent[x] != x ? parent[x] = Find(parent[x]) : x;

            for (int a = 0; a < pipes.Count; a++)
            {
                for (int b = a + 1; b < pipes.Count; b++)
                {
                    if (AreBundled(targets[pipes[a]], targets[pipes[b]], s.StackMaxGapMm))
                        parent[Find(pipes[a])] = Find(pipes[b]);
                }
            }

            var bundles = new List<List<int>>();
            // StackMaxSize below 2 is treated as 2; example: 7 pipes with size 3 split into 3, 3,
            // 1, and the lone last one is dropped.
            int chunk = Math.Max(2, s.StackMaxSize);
            foreach (List<int> group in pipes.GroupBy(Find).Select(g => g.ToList()).Where(g => g.Count >= 2))
            {
                TagTarget t0 = targets[group[0]];
                Vec2 n = (t0.End - t0.Start).Normalized().Perp();
                // Members are ordered by offset across the first member's direction, so chunks
                // hold neighbouring pipes.
                List<int> sorted = group.OrderBy(i => Vec2.Dot(targets[i].Center - t0.Start, n)).ToList();
                for (int k = 0; k < sorted.Count; k += chunk)
                {
                    List<int> part = sorted.Skip(k).Take(chunk).ToList();
                    if (part.Count >= 2) bundles.Add(part);
                }
            }
            return bundles;
        }

        private static bool AreBundled(TagTarget a, TagTarget b, double maxGap)
        {
            // lengthA must be nonzero, which FindBundles ensures by filtering out zero-length
            // targets.
            Vec2 da = a.End - a.Start;
            Vec2 db = b.End - b.Start;
            double lengthA = da.Length;
            double lengthB = db.Length;
            Vec2 u = da / lengthA;
            if (Math.Abs(Vec2.Cross(u, db / lengthB)) > BundleParallelSin) return false;
            Vec2 n = u.Perp();
            if (Math.Abs(Vec2.Dot(b.Start - a.Start, n)) > maxGap || Math.Abs(Vec2.Dot(b.End - a.Start, n)) > maxGap)
                return false;
            double s0 = Vec2.Dot(b.Start - a.Start, u);
            double s1 = Vec2.Dot(b.End - a.Start, u);
            // Example: a is 10 long and b projects to 6..14: overlap = min(10, 14) − max(0, 6) =
            // 4, which is at least 0.3 · min(10, 8) = 2.4, so they bundle.
            double overlap = Math.Min(lengthA, Math.Max(s0, s1)) - Math.Max(0, Math.Min(s0, s1));
            return overlap >= BundleMinOverlap * Math.Min(lengthA, lengthB);
        }

        /// <returns>Лучшая стопка для связки (по цели — кандидат), или null.</returns>
        private Dictionary<int, Candidate> BestStack(List<int> bundle, List<TagTarget> targets, ShapeIndex statics,
            ShapeIndex dynamics, Box2? crop, PlacementWeights w, double hard, out double bestCost)
        {
            TagLayoutSettings s = _settings;
            bestCost = double.MaxValue;
            Dictionary<int, Candidate> best = null;
            TagTarget first = targets[bundle[0]];
            // The stack axis follows the first member's direction after ReadableAngle; n measures
            // each member's offset across it.
            double angle = CandidateGenerator.ReadableAngle(Math.Atan2(first.End.Y - first.Start.Y, first.End.X - first.Start.X));
            Vec2 d = Vec2.FromAngle(angle);
            Vec2 n = d.Perp();
            Vec2 origin = first.Start;

            var across = new Dictionary<int, double>();
            double alongMin = double.MinValue;
            double alongMax = double.MaxValue;
            foreach (int m in bundle)
            {
                TagTarget t = targets[m];
                across[m] = Vec2.Dot(t.Center - origin, n);
                double s0 = Vec2.Dot(t.Start - origin, d);
                double s1 = Vec2.Dot(t.End - origin, d);
                // The along range is the intersection of all members' spans; under 1 mm of common
                // range gives no stack.
                alongMin = Math.Max(alongMin, Math.Min(s0, s1));
                alongMax = Math.Min(alongMax, Math.Max(s0, s1));
            }
            if (alongMax - alongMin < 1) return null;

            List<int> byAcross = bundle.OrderBy(m => across[m]).ToList();
            double mid = (across[byAcross[0]] + across[byAcross[byAcross.Count - 1]]) / 2;
            // halfSpan reaches from the midline to the outer edge of the farthest pipe, counting
            // half its width.
            double halfSpan = bundle.Max(m => Math.Abs(across[m] - mid) + targets[m].Width / 2);
            double tagHeight = bundle.Max(m => targets[m].TagHeight);
            List<double> headYs = bundle.Select(m => targets[m].HeadOffset.Y).ToList();
            // Example: max tag height 4, max(gap, clearance) 2, head Y spread 1 give step 7.01.
            double step = tagHeight + Math.Max(s.AlignGapMm, s.ClearanceMm) + (headYs.Max() - headYs.Min()) + 0.01;
            double minSin = Math.Sin(s.MinLeaderToPipeAngleDeg * Math.PI / 180);

            // Each slide stop is a fraction of the common range; 0.5 is the centre and costs
            // nothing, while 0.2 costs SlideFromCenter · 0.3.
            foreach (double stop in s.SlideStops)
            {
                double along = alongMin + (alongMax - alongMin) * stop;
                double slideCost = s.Weights.SlideFromCenter * Math.Abs(stop - 0.5);
                // Each leg starts on the line through its pipe's centre parallel to the axis, all
                // at the same along position.
                Dictionary<int, Vec2> ends = bundle.ToDictionary(m => m, m => origin + d * along + n * across[m]);
                Vec2 center = origin + d * along + n * mid;

                for (int q = 0; q < CandidateGenerator.Quadrants.Length; q++)
                {
                    (int sx, int sy) = CandidateGenerator.Quadrants[q];
                    Vec2? dir = null;
                    double anglePenalty = 0;
                    // The primary angle is tried first; once one is rejected, the
                    // alternative-angle penalty applies to whichever later angle is taken; a
                    // quadrant with no angle meeting minSin is skipped.
                    foreach (double deg in new[] { s.LeaderAngleDeg }.Concat(s.LeaderAngleAlternativesDeg))
                    {
                        Vec2 option = CandidateGenerator.LeaderDirection(sx, sy, deg);
                        if (Math.Abs(Vec2.Cross(option, d)) >= minSin)
                        {
                            dir = option;
                            break;
                        }
                        anglePenalty = s.Weights.AlternativeLeaderAngle;
                    }
                    if (!dir.HasValue) continue;

                    // clearance is the distance along dir at which the offset across the axis
                    // reaches halfSpan; example: sine 0.5 and halfSpan 6 give 12.
                    double clearance = halfSpan / Math.Max(Math.Abs(Vec2.Cross(dir.Value, d)), 0.001);
                    foreach (double length in s.LeaderLengthsMm)
                    {
                        Vec2 elbow0 = center + dir.Value * (clearance + length);
                        // Shelves step away from the first elbow by step in the sy direction.
                        List<double> ys = Enumerable.Range(0, bundle.Count).Select(j => elbow0.Y + sy * j * step).ToList();

                        List<int> bestOrder = null;
                        int fewest = int.MaxValue;
                        // Both member orders are tried; fewer crossings among the legs wins, and a
                        // tie keeps the unreversed order.
                        foreach (bool reversed in new[] { false, true })
                        {
                            List<int> order = reversed ? Enumerable.Reverse(byAcross).ToList() : byAcross;
                            var legs = new List<ConvexShape>();
                            bool valid = true;
                            for (int k = 0; k < order.Count; k++)
                            {
                                Vec2 elbow = new Vec2(elbow0.X, ys[k]);
                                Vec2 leg = elbow - ends[order[k]];
                                // A leg must run at least 0.5 in the sx direction and meet the
                                // axis at a sine of at least minSin.
                                if (leg.X * sx < 0.5 || Math.Abs(Vec2.Cross(leg / leg.Length, d)) < minSin)
                                {
                                    valid = false;
                                    break;
                                }
                                legs.Add(ConvexShape.Segment(ends[order[k]], elbow));
                            }
                            if (!valid) continue;

                            int crossings = 0;
                            for (int a = 0; a < legs.Count; a++)
                            {
                                for (int b = a + 1; b < legs.Count; b++)
                                {
                                    if (legs[a].Intersects(legs[b])) crossings++;
                                }
                            }
                            if (crossings < fewest)
                            {
                                fewest = crossings;
                                bestOrder = order;
                            }
                        }
                        if (bestOrder == null) continue;

                        var stack = new Dictionary<int, Candidate>();
                        // Members are not in dynamics while the stack is priced, so crossings
                        // among its own legs are charged here, at twice LeaderOverLeader each.
                        double cost = fewest * w.LeaderOverLeader * 2;
                        // Building stops once the running cost reaches the best so far; the
                        // incomplete stack then fails the count check below.
                        for (int k = 0; k < bestOrder.Count && cost < bestCost; k++)
                        {
                            int m = bestOrder[k];
                            TagTarget t = targets[m];
                            // The attach point sits ShelfMm beyond the elbow in the sx direction.
                            Vec2 attach = new Vec2(elbow0.X + sx * s.ShelfMm, ys[k]);
                            double legLength = Vec2.Distance(new Vec2(elbow0.X, ys[k]), ends[m]);
                            Candidate c = CandidateGenerator.LeaderTo(t, s, ends[m], attach, sx,
                                w.LeaderModePenalty + s.LeaderLengthCost(legLength) + slideCost + anglePenalty + w.PerPreferenceRank * q);
                            EvaluateStatic(c, t, crop, statics, w, hard);
                            cost += c.StaticCost;
                            // The dynamic part is skipped once the stack can no longer win.
                            if (cost < bestCost) cost += EvaluateDynamic(c, m, dynamics, w, hard, out _);
                            stack[m] = c;
                        }
                        if (stack.Count == bestOrder.Count && cost < bestCost)
                        {
                            bestCost = cost;
                            best = stack;
                        }
                    }
                }
            }
            return best;
        }
    }
}
