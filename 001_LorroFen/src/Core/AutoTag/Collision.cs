/*
 * Builds candidate placements for one tag in three families: along a linear target's axis, in
 * cells around a point target's outline, and with a leader that has an elbow and a horizontal
 * shelf. Generate works out which families are allowed, first from the target's own leader mode
 * and then from the settings' mode, and then picks a path by target kind. A linear target whose
 * axis is shorter than 1e-6 falls through to the point path. Every candidate is built by Make,
 * which adds the text rectangle, its halo and the leader segments. Its base cost sums the mode
 * penalties, the slide distance from the middle and the preference rank.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.AutoTag
{
    /// <summary>Кандидат размещения одного тега.</summary>
    internal sealed class Candidate
    {
        public PlacementMode Mode;
        /// <summary>
        /// Centre of the tag's text rectangle, in the same coordinates as the target.
        /// </summary>
        public Vec2 Center;
        /// <summary>
        /// Text rotation in radians. Inline and on-axis candidates use the readable axis angle;
        /// adjacent and leader candidates use 0.
        /// </summary>
        public double Angle;

        /// <summary>Конец выноски у элемента и её излом.</summary>
        public Vec2? LeaderEnd;
        public Vec2? Elbow;
        /// <summary>Конец полочки у головы тега.</summary>
        public Vec2? Attach;

        /// <summary>
        /// Empty unless the candidate has a leader. Make then fills one segment from the end to the
        /// elbow, plus the shelf segment when the shelf has length.
        /// </summary>
        public ConvexShape[] Leaders = System.Array.Empty<ConvexShape>();
        /// <summary>
        /// Whole leader path length. For AddLeaderFamily it is edge plus leader length plus shelf;
        /// for LeaderTo it is the end-to-elbow distance plus shelf.
        /// </summary>
        public double LeaderLength;
        /// <summary>
        /// Cost fixed at generation: mode penalties, the slide term, rank terms and any
        /// alternative-angle surcharge.
        /// </summary>
        public double BaseCost;

        /// <summary>
        /// Oriented rectangle of the tag's full width and height at Center and Angle.
        /// </summary>
        public ConvexShape Text;
        /// <summary>Текст со запасом на отступ до соседних объектов.</summary>
        public ConvexShape Halo;

        /// <summary>
        /// Set to true only for OnAxis candidates, which sit on the line itself when the line is
        /// wide enough to hold the tag.
        /// </summary>
        public bool InsideOwn;

        /// <summary>
        /// CandidateGenerator leaves StaticCost, StaticCollisions and StaticHard at their defaults.
        /// </summary>
        public double StaticCost;
        public int StaticCollisions;
        public int StaticHard;
    }

    /// <summary>Строит кандидатов размещения тега: на линии, рядом с элементом и с выноской.</summary>
    internal static class CandidateGenerator
    {
        /// <summary>
        /// Multiply degrees by this to get radians.
        /// </summary>
        private const double Deg = System.Math.PI / 180;

        public static List<Candidate> Generate(TagTarget target, TagLayoutSettings s)
        {
            var candidates = new List<Candidate>();
            // A tag with zero or negative size yields an empty list, so no placement is ever
            // offered for it.
            if (target.TagWidth <= 0 || target.TagHeight <= 0)
            {
                return candidates;
            }

            // Inline placement is always allowed when leaders are off for the target. Otherwise a
            // per-target LeaderMode allows it unless that mode is Always. Without a per-target
            // mode, it needs a settings mode other than Always and a target that is not
            // LeaderOnly.
            bool inlineAllowed = !target.AllowLeader
                || (target.LeaderMode.HasValue
                    ? target.LeaderMode.Value != LeaderMode.Always
                    : s.LeaderMode != LeaderMode.Always && !target.LeaderOnly);
            // Leaders need AllowLeader and an effective mode, the target's or else the settings',
            // that is not Never. Both flags can be true at once, and then both families are
            // generated.
            bool leaderAllowed = target.AllowLeader
                && (target.LeaderMode ?? s.LeaderMode) != LeaderMode.Never;
            Vec2 axis;
            if (target.Kind == TargetKind.Linear)
            {
                // Only a linear target with a real axis takes this branch. A zero-length line
                // drops to the point path below, which uses Start.
                axis = target.End - target.Start;
                if (axis.Length > 1e-6)
                {
                    if (inlineAllowed)
                    {
                        AddInline(candidates, target, s);
                    }
                    if (leaderAllowed)
                    {
                        AddLinearLeaders(candidates, target, s);
                    }

                    // Returning here keeps linear targets from also getting adjacent and
                    // point-leader candidates.
                    return candidates;
                }
            }

            // The target's own outline if it has one, else a square around Start.
            var outline = PointOutline(target);
            if (inlineAllowed)
            {
                AddAdjacent(candidates, target, outline, s);
            }
            if (leaderAllowed)
            {
                AddPointLeaders(candidates, target, outline, s);
            }

            return candidates;
        }

        /// <summary>
        /// Приводит угол оси к читаемому диапазону около (-90°; 90°], чтобы тег вдоль линии
        /// не писался вверх ногами.
        /// </summary>
        public static double ReadableAngle(double angle)
        {
            while (angle > System.Math.PI / 2 + 1e-9) angle -= System.Math.PI;
            while (angle <= -System.Math.PI / 2 + 1e-9) angle += System.Math.PI;
            return angle;
        }

        /// <summary>
        /// Makes up to three candidates per distinct slide stop: on the axis when the line is wide
        /// enough, then one on each side of the line.
        /// </summary>
        private static void AddInline(List<Candidate> list, TagTarget t, TagLayoutSettings s)
        {
            var dir = t.End - t.Start;
            double length = dir.Length;
            var unit = dir / length;
            // ReadableAngle maps the direction into (-90°, 90°], so a line drawn right to left
            // gets the same text angle as one drawn left to right.
            double axisAngle = ReadableAngle(System.Math.Atan2(unit.Y, unit.X));
            // Тег без поворота ставится только вдоль горизонтальной линии или,
            // если умеет стоять вертикально, вдоль вертикальной.
            if (!t.CanRotate)
            {
                // Within half a degree of horizontal the angle snaps to exactly 0.
                if (System.Math.Abs(axisAngle) <= 0.5 * Deg)
                {
                    axisAngle = 0;
                }
                else if (t.CanVertical
                         && System.Math.Abs(System.Math.Abs(axisAngle) - System.Math.PI / 2) <= 0.5 * Deg)
                {
                    // A near-vertical axis snaps to +90°. After ReadableAngle a -90° direction has
                    // already become +90°.
                    axisAngle = System.Math.PI / 2;
                }
                else
                {
                    // A fixed tag on a sloped line gets no inline candidates at all. It may still
                    // get leader candidates.
                    return;
                }
            }
            var text = Vec2.FromAngle(axisAngle);
            var normal = text.Perp();

            // The tag centre must stay half a tag width plus the gap away from either line end.
            double half = t.TagWidth / 2 + s.GapMm;
            double from = half;
            // Example: length 20, TagWidth 6 and gap 1 allow centres from 4 to 16.
            double till = length - t.TagWidth / 2 - s.GapMm;
            // Линия короче тега: вдоль неё места нет.
            if (from > till)
            {
                return;
            }
            // Offset from the axis to a side tag's centre. Example: line Width 4, gap 1, TagHeight
            // 3 gives 2 + 1 + 1.5 = 4.5.
            double dropped = t.Width / 2 + s.GapMm + t.TagHeight / 2;
            // Example: Width 5 with TagHeight 3 and gap 1 gives 5 >= 5, so the tag fits inside the
            // line.
            bool fitsInside = t.Width >= t.TagHeight + 2 * s.GapMm;
            // Positions are keyed in tenths of a unit. Stops that clamp to the same spot, such as
            // 0 and 0.1 on a short line that both clamp to `from`, produce candidates only once.
            var stops = new HashSet<long>();
            foreach (var stop in s.SlideStops)
            {
                double pos = Clamp(stop * length, from, till);
                if (!stops.Add((long)System.Math.Round(pos * 10)))
                {
                    continue;
                }
                var point = t.Start + unit * pos;
                // 0 at the midpoint and 0.5 at either end. The slide cost grows linearly towards
                // the ends.
                double fromCenter = System.Math.Abs(pos / length - 0.5);
                // Side candidates rank after the on-axis one whenever it exists.
                int slot = 0;
                if (fitsInside)
                {
                    // The on-axis cost carries only the slide term and no rank term.
                    var pipe = Make(t, s, PlacementMode.OnAxis, point, axisAngle, null, null, null,
                        0, s.Weights.SlideFromCenter * fromCenter);
                    pipe.InsideOwn = true;
                    list.Add(pipe);
                    slot = 1;
                }

                // По обе стороны от оси линии.
                foreach (int sign in new[] { 1, -1 })
                {
                    // Example with fitsInside: on-axis is rank 0, the +normal side is rank 1 and
                    // the -normal side is rank 2. Without it the ranks are 0 and 1.
                    var center = point + normal * (sign > 0 ? dropped : -dropped);
                    list.Add(Make(t, s, PlacementMode.Inline, center, axisAngle, null, null, null, 0,
                        s.Weights.SlideFromCenter * fromCenter + s.Weights.PerPreferenceRank * (sign > 0 ? slot : slot + 1)));
                }
            }
        }

        /// <summary>
        /// Leader starts sit at each slide stop along the axis without clamping, so stops 0 and 1
        /// start at the line's ends.
        /// </summary>
        private static void AddLinearLeaders(List<Candidate> list, TagTarget t, TagLayoutSettings s)
        {
            var axis = t.End - t.Start;
            double length = axis.Length;
            var unit = axis / length;
            // For unit vectors the absolute cross product is the sine of the angle between them,
            // so this threshold is comparable with `crossing`.
            double threshold = System.Math.Sin(s.MinLeaderToPipeAngleDeg * Deg);
            foreach (double stop in s.SlideStops)
            {
                var start = t.Start + axis * stop;
                double fromCenter = System.Math.Abs(stop - 0.5);
                for (int quadrant = 0; quadrant < Quadrants.Length; quadrant++)
                {
                    // The main angle comes first, then the alternatives, with duplicates removed.
                    var angles = System.Linq.Enumerable.Distinct(
                        new[] { s.LeaderAngleDeg }.Concat(s.LeaderAngleAlternativesDeg));
                    double angleCost = 0;
                    foreach (var angle in angles)
                    {
                        Vec2 v = LeaderDirection(Quadrants[quadrant].Item1, Quadrants[quadrant].Item2, angle);
                        double crossing = System.Math.Abs(Vec2.Cross(v, unit));
                        // This angle is rejected but the loop goes on. Even without
                        // AutoLeaderAngle the next angle is tried, with the surcharge.
                        if (crossing < threshold)
                        {
                            // Выноска почти параллельна линии: угол пропускается,
                            // а следующие углы идут уже с надбавкой.
                            angleCost = s.Weights.AlternativeLeaderAngle;
                            continue;
                        }

                        // Distance along the leader at which it leaves the line's half-width band.
                        // Example: Width 4 at a 45° crossing of 0.707 gives about 2.83. The 0.001
                        // floor keeps the division finite.
                        double edge = t.Width / 2 / System.Math.Max(crossing, 0.001);
                        AddLeaderFamily(list, t, s, start, v, Quadrants[quadrant].Item1, edge, rank: quadrant,
                            extraCost: s.Weights.SlideFromCenter * fromCenter + angleCost);
                        // Without AutoLeaderAngle only the first accepted angle produces
                        // candidates.
                        if (!s.AutoLeaderAngle)
                        {
                            break;
                        }
                        angleCost = s.Weights.AlternativeLeaderAngle;
                    }
                }
            }
        }

        /// <summary>
        /// Eight axis-aligned positions around the outline's bounding box. Their order in `cells`
        /// is their preference rank.
        /// </summary>
        private static void AddAdjacent(List<Candidate> list, TagTarget t, Vec2[] outline, TagLayoutSettings s)
        {
            var box = Box2.FromPoints(outline);
            var center = box.Center;
            var cells = new[]
            {
                (1, 1), (1, 0), (1, -1), (0, 1), (0, -1), (-1, 1), (-1, 0), (-1, -1),
            };
            for (int i = 0; i < cells.Length; i++)
            {
                var (x, y) = cells[i];
                // Example: a 10×6 box at the origin, gap 1 and a tag of 8×3 puts cell (1, 1) at
                // (10, 5.5). A zero cell coordinate centres the tag on that axis.
                var pos = new Vec2(
                    center.X + x * (box.Width / 2 + s.GapMm + t.TagWidth / 2),
                    center.Y + y * (box.Height / 2 + s.GapMm + t.TagHeight / 2));
                list.Add(Make(t, s, PlacementMode.Adjacent, pos, 0, null, null, null, 0,
                    s.Weights.AdjacentModePenalty + s.Weights.PerPreferenceRank * i));
            }
        }

        /// <summary>
        /// Leaders start at the centre of the outline's bounding box. Each quadrant and angle pair
        /// makes a full family of leader lengths.
        /// </summary>
        private static void AddPointLeaders(
            List<Candidate> list, TagTarget t, Vec2[] outline, TagLayoutSettings s)
        {
            var box = Box2.FromPoints(outline);
            var center = box.Center;
            var angles = s.AutoLeaderAngle
                ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(new[] { s.LeaderAngleDeg }.Concat(s.LeaderAngleAlternativesDeg)))
                : new[] { s.LeaderAngleDeg };
            for (int quadrant = 0; quadrant < Quadrants.Length; quadrant++)
            {
                for (int alternative = 0; alternative < angles.Length; alternative++)
                {
                    Vec2 v = LeaderDirection(Quadrants[quadrant].Item1, Quadrants[quadrant].Item2,
                        angles[alternative]);
                    // The outline's farthest extent along v, so every elbow lands beyond the
                    // outline. The result is clamped to at least 0.
                    double edge = System.Linq.Enumerable.Max(
                        outline, p => Vec2.Dot(p - center, v));
                    // AddLeaderFamily adds PerPreferenceRank × rank, so this term leaves a net
                    // PointQuadrantRank per quadrant. Non-first angles add AlternativeLeaderAngle.
                    AddLeaderFamily(list, t, s, center, v, Quadrants[quadrant].Item1, System.Math.Max(edge, 0),
                        rank: quadrant,
                        extraCost: (s.Weights.PointQuadrantRank - s.Weights.PerPreferenceRank) * quadrant
                            + (alternative > 0 ? s.Weights.AlternativeLeaderAngle : 0));
                }
            }
        }

        /// <summary>
        /// Кандидат с выноской к заданному концу полочки: излом стоит на длину полки
        /// назад от него, голова тега — сразу за ним.
        /// </summary>
        internal static Candidate LeaderTo(TagTarget t, TagLayoutSettings s, Vec2 end, Vec2 attach, int shelfSign, double baseCost)
        {
            // The elbow sits one shelf length from attach on the side opposite shelfSign. The
            // shelf then runs horizontally into the tag.
            var elbow = attach - new Vec2(shelfSign * s.ShelfMm, 0);
            // The tag begins at attach and extends in the shelfSign direction. HeadOffset.Y shifts
            // it vertically.
            var center = attach + new Vec2(shelfSign * t.TagWidth / 2, t.HeadOffset.Y);
            double tail = Vec2.Distance(end, elbow);
            // The leader length is the sloped tail plus the shelf.
            return Make(t, s, PlacementMode.Leader, center, 0, end, elbow, attach, tail + s.ShelfMm, baseCost);
        }

        private static void AddLeaderFamily(
            List<Candidate> list, TagTarget t, TagLayoutSettings s,
            Vec2 end, Vec2 v, int shelfSign, double edge, int rank, double extraCost)
        {
            // One candidate per configured leader length. Longer leaders cost more through
            // LeaderLengthCost.
            foreach (double length in s.LeaderLengthsMm)
            {
                // `edge` first clears the target, and then the configured length is added on top.
                var elbow = end + v * (edge + length);
                // The shelf's horizontal direction comes from the quadrant's X sign, so tags on
                // the left read towards the leader.
                var attach = elbow + new Vec2(shelfSign * s.ShelfMm, 0);
                var center = attach + new Vec2(shelfSign * t.TagWidth / 2, t.HeadOffset.Y);
                double distance = edge + length + s.ShelfMm;
                list.Add(Make(t, s, PlacementMode.Leader, center, 0, end, elbow, attach, distance,
                    s.Weights.LeaderModePenalty + s.LeaderLengthCost(length)
                        + s.Weights.PerPreferenceRank * rank + extraCost));
            }
        }

        /// <summary>
        /// Example: 45° in quadrant (1, -1) gives about (0.707, -0.707).
        /// </summary>
        internal static Vec2 LeaderDirection(int sx, int sy, double angleDeg)
        {
            double a = angleDeg * Deg;
            return new Vec2(sx * System.Math.Cos(a), sy * System.Math.Sin(a)).Normalized();
        }

        private static Candidate Make(
            TagTarget t, TagLayoutSettings s, PlacementMode mode, Vec2 center, double angle,
            Vec2? end, Vec2? elbow, Vec2? attach, double leaderLength, double baseCost)
        {
            var candidate = new Candidate
            {
                Mode = mode,
                Center = center,
                Angle = angle,
                LeaderEnd = end,
                Elbow = elbow,
                Attach = attach,
                LeaderLength = leaderLength,
                BaseCost = baseCost,
                Text = ConvexShape.OrientedRect(center, t.TagWidth / 2, t.TagHeight / 2, angle),
                Halo = ConvexShape.OrientedRect(center,
                    t.TagWidth / 2 + s.ClearanceMm, t.TagHeight / 2 + s.ClearanceMm, angle),
            };
            // Leader shapes exist only when both the end and the elbow are given, which holds only
            // for leader candidates.
            if (end.HasValue && elbow.HasValue)
            {
                // Выноска от конца до излома и, если она не нулевая, полочка до головы тега.
                var legs = new List<ConvexShape> { ConvexShape.Segment(end.Value, elbow.Value) };
                // With ShelfMm at 0 attach coincides with the elbow, so no zero-length shelf
                // segment is added.
                if (attach is Vec2 a && Vec2.Distance(elbow.Value, a) > 1e-6)
                {
                    legs.Add(ConvexShape.Segment(elbow.Value, a));
                }
                candidate.Leaders = legs.ToArray();
            }

            return candidate;
        }

        private static Vec2[] PointOutline(TagTarget t)
        {
            if (t.Outline.Count > 0)
            {
                return t.Outline.ToArray();
            }

            // A target without an outline becomes a square with half-side of at least 0.5, so the
            // box has area.
            double half = System.Math.Max(t.Width / 2, 0.5);
            return ConvexShape.OrientedRect(t.Start, half, half, 0).Points;
        }

        private static double Clamp(double v, double min, double max)
        {
            return v < min ? min : (v > max ? max : v);
        }

        /// <summary>
        /// Index order is the rank used for quadrant costs. Item1 is also the shelf side.
        /// </summary>
        internal static readonly (int, int)[] Quadrants = { (1, 1), (1, -1), (-1, 1), (-1, -1) };
    }
}
