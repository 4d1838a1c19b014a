using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorroFen.Core.AutoDimension
{
    /// <summary>
    /// Where every dimension's text goes, after the geometry is otherwise set.
    ///
    /// Each segment's value is first centred above its dimension line. A value that is wider than
    /// its segment, or that crosses an annotation, a dimension line, a witness mark or a text
    /// already placed, is moved: texts on the end segments go outward past the ends, the others
    /// are lifted onto a leader to one side, and what still collides is tried in a few free spots
    /// around its segment, above and below the line.
    /// </summary>
    public static class DimTextLayout
    {
        private sealed class Obstacle
        {
            public PlanRect Rect;
        }

        private const double MinLeaderAngle = 30;   // 30 degrees

        /// <summary>Drawing-parallel unit vector of a dimension line: the reading axis, up-reading.</summary>
        public static Vec2 ReadingOf(Vec2 line)
        {
            var u = line.Normalized();
            // The sign flips so that text always reads left to right or bottom to top. A line with
            // X within KernelTol of zero counts as vertical and points up: (-1, 0) becomes (1, 0),
            // and (0, -1) becomes (0, 1).
            if (u.X < -KernelTol || (Math.Abs(u.X) <= KernelTol && u.Y < 0)) u = -u;
            return u;
        }

        /// <summary>
        /// Annotation boxes crossed by a dimension line's full extent, from the text band above
        /// the line down to the witness extension below it.
        /// </summary>
        public static int AnnotationHits(PlannedDimension dim, DimScene scene)
        {
            if (scene.Annotations.Count == 0 || dim.Targets.Count == 0) return 0;

            // Band falls back to scene scale multiples, so a scene with no text height still
            // counts hits here, whereas Place returns early in that case.
            var (h, gap, ext) = Band(scene);
            double lo = dim.Targets.Min(t => t.Offset), hi = dim.Targets.Max(t => t.Offset);
            var along = ReadingOf(dim.Normal).Perp();
            double reach = gap + h;
            // The box spans from the witness extension below the line to gap plus text height
            // above it. Its centre is lifted by half the difference, so with reach 5 and ext 2 it
            // sits 1.5 above the line with half-height 3.5.
            var rect = new PlanRect(At(dim, (lo + hi) / 2) + along * ((reach - ext) / 2),
                                    dim.Normal, (hi - lo) / 2, (reach + ext) / 2);
            return scene.Annotations.Count(a => rect.Intersects(PlanRect.FromBox(a)));
        }

        public static void Place(DimScene scene, DimSettings s, DimPlanResult result)
        {
            var th = scene.Text;
            if (th.Height <= 0) return;
            double h = th.Height;
            // The fallback width per character is used only when the text style gives no width of
            // its own.
            double charW = th.CharWidth > 0 ? th.CharWidth : 0.78 * h;
            double pad = 0.2 * h;                          // white space around the text on all faces
            // The extension is never less than half a text height, so witness marks always have a
            // hit box to test against.
            double ext = Math.Max(th.WitnessExtension, 0.5 * h);

            // Width of every curve, so a curve target's edge can be found from its centreline
            var widths = new Dictionary<long, double>();
            foreach (var c in scene.Curves) widths[c.Id] = c.Width;

            // Only a target at the curve centreline (Side 0) with a known curve width reaches out
            // by half that width. Face targets and unknown curves add nothing.
            double Half(PlannedTarget x) => x.Side != 0 || !widths.TryGetValue(x.CurveId, out var w) ? 0 : w / 2;

            var obstacles = scene.Annotations.Select(a => new Obstacle { Rect = PlanRect.FromBox(a) }).ToList();
            foreach (var d in result.Dimensions)
                if (d.Targets.Count >= 2)
                {
                    double a = d.Targets.Min(t => t.Offset), b = d.Targets.Max(t => t.Offset);
                    var up = ReadingOf(d.Normal).Perp();
                    // Each dimension line becomes a thin obstacle as long as its outermost targets
                    // plus the extension at both ends, so later texts avoid other dimensions'
                    // lines.
                    obstacles.Add(new Obstacle { Rect = new PlanRect(At(d, (a + b) / 2), d.Normal, (b - a) / 2 + ext, 0.05 * h) });
                    foreach (var t in d.Targets)
                        obstacles.Add(new Obstacle { Rect = new PlanRect(At(d, t.Offset), up, ext, 0.05 * h) });   // riser marks
                }

            // Texts already placed are obstacles for every later one, in dimension order.
            var placed = new List<Obstacle>();
            var all = new List<PlannedText>();
            foreach (var dim in result.Dimensions)
            {
                // Texts are rebuilt from scratch, so running Place again does not pile up old
                // texts.
                dim.Texts.Clear();
                var dts = dim.Targets.OrderBy(t => t.Offset).ToList();
                // A dimension with fewer than two targets has no segment and gets no text.
                if (dts.Count < 2) continue;
                var reading = ReadingOf(dim.Normal);
                var up = reading.Perp();
                double gap = th.Gap + h / 2;       // centreline to half the glyph height from the line

                // One centred string per segment — the measured value rounded
                int n = dts.Count - 1;
                var texts = new List<PlannedText>();
                var lens = new double[n];
                var mids = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double u0 = dts[i].Offset, u1 = dts[i + 1].Offset;
                    lens[i] = u1 - u0; mids[i] = (u0 + u1) / 2;
                    // The value is the segment length rounded to a whole unit with the invariant
                    // culture, so a length of 1234.6 always reads "1235" regardless of locale.
                    string val = Math.Round(u1 - u0).ToString("0", CultureInfo.InvariantCulture);
                    texts.Add(new PlannedText { Segment = i, Value = val, Mid = At(dim, mids[i]),
                        Default = to(mids[i], gap),
                        Center = to(mids[i], gap), Reading = reading,
                        Width = th.CharWidth > 0 ? th.WidthOf(val) : (val.Length + th.ExtraChars) * charW, Height = h });
                }
                dim.Texts.AddRange(texts);
                all.AddRange(texts);

                if (!s.MoveText)
                {
                    // Texts stay centred; only their overlaps are counted
                    foreach (var t in texts)
                    {
                        // The overlap count comes before the text joins placed, so a text never
                        // counts itself.
                        t.Overlaps = Count(Bounds(t, t.Center, pad), obstacles, placed);
                        placed.Add(new Obstacle { Rect = Bounds(t, t.Center, pad) });
                    }
                    continue;
                }

                // A segment moves when its text does not fit between the witnesses or its centred
                // position already crosses an obstacle.
                var move = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    // The text plus padding on both sides must fit between the witnesses. For
                    // example, width 30 with pad 5 needs a segment longer than 40.
                    bool width = texts[i].Width + 2 * pad > lens[i];
                    bool cross = Count(Bounds(texts[i], texts[i].Default, pad), obstacles, placed) > 0;
                    move[i] = width || cross;
                }

                // Outer edges of the dimension: the outer faces of its curve targets, else its
                // first and last witnesses.
                var curve = dim.Targets.Where(x => x.Kind == TargetKind.Curve).ToList();
                double edgeA = curve.Count > 0 ? curve.Min(x => x.Offset - Half(x)) : dts[0].Offset;
                double edgeB = curve.Count > 0 ? curve.Max(x => x.Offset + Half(x)) : dts[n].Offset;

                int low = 0, high = n - 1;
                // With a single segment there is only one text. It is treated as the B end when
                // the first target is a curve and as the A end otherwise, so it never moves to
                // both ends.
                if (n == 1)
                {
                    if (dts[0].Kind == TargetKind.Curve) low = -1;
                    else high = -1;
                }

                // A moved end text goes out past its end, clear of the edge.
                var onA = low >= 0 && move[low];
                var onB = high >= 0 && move[high];
                var u = (double[])mids.Clone();
                var v = Enumerable.Repeat(gap, n).ToArray();
                // The extra 1 keeps the text clear even when pad and h are small.
                double clearance = 2 * pad + 0.05 * h + 1;             // extension line + face clearance
                double leftEdge = Math.Min(edgeA, onA ? dts[0].Offset : edgeA) - clearance;
                double rightEdge = Math.Max(edgeB, onB ? dts[n].Offset : edgeB) + clearance;
                if (onA) u[low] = leftEdge - texts[low].Width / 2;
                if (onB) u[high] = rightEdge + texts[high].Width / 2;

                // Moved inner texts are split between the two ends; an end with other geometry
                // just past it gives its share to the other one.
                var lift = Enumerable.Range(0, n).Where(i => move[i] && i != low && i != high).OrderBy(i => mids[i]).ToList();
                // Lifted texts are split with the odd one going left: 3 lifted texts gives 2 to
                // the left edge and 1 to the right.
                int rows = (lift.Count + 1) / 2;
                if (lift.Count > 0)
                {
                    double reach = lift.Max(i => texts[i].Width) + 2 * pad;
                    var own = new HashSet<long>(curve.Select(x => x.CurveId));
                    bool busyA = Busy(scene, dim, own, edgeA - reach, edgeA);
                    bool busyB = Busy(scene, dim, own, edgeB, edgeB + reach);
                    // When only one end has a crossing curve just past it, all lifted texts go to
                    // the other end. When both ends or neither have one, the split stays.
                    if (busyA && !busyB) rows = 0;
                    else if (busyB && !busyA) rows = lift.Count;
                }

                // Half of PI/3 is PI/6, so tan is about 0.577. A text 10 units from the edge then
                // needs a rise of h/2 + 5.77.
                double tan = Math.Tan(0.5 * Math.PI / 3);          // 30 degrees
                double step = 1.5 * h + th.Gap;                    // straight-line climb per obstructed text
                double vBase = Math.Max(ext, th.Gap + h) + 0.5 * h + th.Gap + h / 2;
                void bend(List<int> side, int dir, double edge)
                {
                    // Nearest to the edge first; every further text sits at least one step higher
                    // and high enough for its leader to keep the minimum angle.
                    double prev = double.MinValue;
                    foreach (int i in side.OrderBy(k => Math.Abs(mids[k] - edge)))
                    {
                        double need = h / 2 + tan * Math.Abs(mids[i] - edge);
                        // The rise is never below the base row, never below what the leader angle
                        // needs, and always at least one step above the previous text on the same
                        // side.
                        v[i] = Math.Max(Math.Max(vBase, need), prev + step);
                        u[i] = edge + dir * texts[i].Width / 2;
                        prev = v[i];
                    }
                }
                bend(lift.Take(rows).ToList(), -1, leftEdge);
                bend(lift.Skip(rows).ToList(), +1, rightEdge);

                for (int i = 0; i < n; i++)
                {
                    var at = to(u[i], v[i]);
                    // Texts that stay centred are placed as they are, with no search.
                    if (!move[i]) { placed.Add(new Obstacle { Rect = Bounds(texts[i], at, pad) }); continue; }

                    int best = Count(Bounds(texts[i], at, pad), obstacles, placed);
                    // An end text slides further outward; for a single segment it may also sit
                    // on the far side of the segment.
                    bool end = i == low || i == high;
                    if (end)
                    {
                        int dir = i == low ? -1 : +1;
                        var along2 = new List<double>();
                        for (int step2 = 1; step2 <= 4; step2++) along2.Add(u[i] + dir * step2 * step);
                        if (n == 1)
                        {
                            // For a single segment, the far-side candidates mirror the end
                            // position across the segment and continue outward from there.
                            double off = mids[i] - dir * (lens[i] / 2 + clearance + texts[i].Width / 2);
                            for (int step2 = 0; step2 <= 4; step2++) along2.Add(off - dir * step2 * step);
                        }
                        foreach (double along in along2)
                        {
                            // The search stops at the first spot with no collision. Otherwise it
                            // keeps only strict improvements, so ties keep the earlier position.
                            if (best == 0) break;
                            var cand = to(along, v[i]);
                            int more = Count(Bounds(texts[i], cand, pad), obstacles, placed);
                            if (more < best) { at = cand; best = more; }
                        }
                    }
                    // An inner text climbs further up its leader.
                    for (int t = 1; t <= 4 && best > 0 && !end; t++)
                    {
                        var cand = to(u[i], v[i] + t * step);
                        int more = Count(Bounds(texts[i], cand, pad), obstacles, placed);
                        if (more < best) { at = cand; best = more; }
                    }
                    // Still colliding: the least crowded spot around the segment, above or below
                    // the line, preferring the ones nearest the centred position.
                    if (best > 0)
                    {
                        double bestScore = double.MaxValue;
                        double shift = lens[i] / 2 + texts[i].Width / 2 + pad;
                        foreach (double dx in new double[] { 0, -shift, shift, -shift - step * 2, shift + step * 2 })
                            for (int row = 0; row <= 5; row++)
                                foreach (int sign in new[] { 1, -1 })
                                {
                                    // Rows above start at the normal text gap. Rows below start
                                    // clear of the witness extension and padding and move further
                                    // away by one step per row.
                                    double dv = sign > 0 ? gap + row * step : -(ext + pad + h / 2 + row * step);
                                    var cand = to(mids[i] + dx, dv);
                                    int hits = Count(Bounds(texts[i], cand, pad), obstacles, placed);
                                    // Every hit outweighs any distance, so the fewest collisions
                                    // always wins, and distance only breaks ties. Distance from
                                    // the line counts 1.5 times as much as distance along it.
                                    double score = hits * 1e6 + Math.Abs(dx) + Math.Abs(dv - gap) * 1.5;
                                    // The hits <= best test means this search never accepts a spot
                                    // worse than the one found earlier.
                                    if (hits <= best && score < bestScore) { bestScore = score; at = cand; best = hits; }
                                }
                    }

                    texts[i].Center = at;
                    texts[i].Leader = true;
                    texts[i].Overlaps = best;
                    placed.Add(new Obstacle { Rect = Bounds(texts[i], at, pad) });
                }

                Vec2 to(double offset, double rise) => At(dim, offset) + up * rise;
            }

            result.TextsMoved = all.Count(t => t.Moved);
            result.TextsOverlapping = all.Count(t => t.Overlaps > 0);
        }

        /// <summary>Whether another curve, running across the dimension line at its station,
        /// meets it strictly between from and to.</summary>
        private static bool Busy(DimScene scene, PlannedDimension dim, ISet<long> own, double from, double to)
        {
            var normal = dim.Normal.Perp();
            double stn = Vec2.Dot(dim.Station, normal);
            foreach (var c in scene.Curves)
            {
                if (c.IsRiser || own.Contains(c.Id)) continue;
                var d = c.B - c.A;
                if (d.Length < 1) continue;
                // The curve must run parallel to the dimension normal, with a cosine difference of
                // at most 0.02, meaning across the dimension line.
                if (Math.Abs(Vec2.Dot(d.Normalized(), dim.Normal)) > 0.02) continue;  // not across the line
                double s = Vec2.Dot(c.A, normal), t = Vec2.Dot(c.B, normal);
                // The curve has to actually span the dimension line's station.
                if (stn < Math.Min(s, t) || stn > Math.Max(s, t)) continue;
                double l = Vec2.Dot(c.A, dim.Normal);
                // Both bounds are exclusive, so a curve exactly at an edge does not make that end
                // busy.
                if (l <= from || l >= to) continue;
                return true;
            }
            return false;
        }

        /// <summary>The text's hit area: its own box where it stays on its default line; where it
        /// is moved sideways off a default above the line, the box also reaches down towards the
        /// line by the default's lift.</summary>
        private static PlanRect Bounds(PlannedText t, Vec2 center, double pad)
        {
            var normal = t.Reading.Perp();
            // Lift is how far the default text's lower edge sits above the line.
            double lift = Vec2.Dot(t.Default - t.Mid, normal) - t.Height / 2;  // up to the line up
            // A shift under 1 unit across the reading axis counts as staying in place. A default
            // at or below the line never grows its box.
            bool sided = Math.Abs(Vec2.Dot(center - t.Default, normal)) > 1 && lift > 0;
            if (!sided) return new PlanRect(center, t.Reading, t.Width / 2 + pad, t.Height / 2);
            return new PlanRect(center - normal * (lift / 2), t.Reading,
                                t.Width / 2 + pad, t.Height / 2 + lift / 2);
        }

        private const double KernelTol = 1e-3;

        private static int Count(PlanRect rect, List<Obstacle> obstacles, List<Obstacle> placed)
            => obstacles.Count(o => rect.Intersects(o.Rect)) + placed.Count(o => rect.Intersects(o.Rect));

        /// <summary>The point at a measured offset along the dimension's normal, on its own line.</summary>
        private static Vec2 At(PlannedDimension dim, double offset)
        {
            var normal = dim.Normal.Perp();
            return normal * Vec2.Dot(dim.Station, normal) + dim.Normal * offset;
        }

        /// <summary>Text height, gap and witness extension, falling back to multiples of the scene scale.</summary>
        private static (double h, double gap, double ext) Band(DimScene scene)
        {
            var th = scene.Text;
            double h = th.Height > 0 ? th.Height : 2.5 * scene.Scale;
            double gap = th.Height > 0 ? th.Gap : 1 * scene.Scale;
            double ext = th.WitnessExtension > 0 ? th.WitnessExtension : 2 * scene.Scale;
            return (h, gap, ext);
        }
    }
}
