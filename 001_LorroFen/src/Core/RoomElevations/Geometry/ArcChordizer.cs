using System;
using System.Collections.Generic;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry
{
    /// <summary>
    /// Дуга как цепочка прямых хорд (IsArcChord = true). ЧИСТАЯ геометрия, без Revit.
    /// </summary>
    public static class ArcChordizer
    {
        /// <summary>
        /// Число хорд, при котором отступ хорды от дуги (сагитта) не превышает maxSag.
        /// Без допуска — шаг π/12.
        /// </summary>
        public static int ChordCountForSag(double radius, double sweepAngle, double maxSag)
        {
            // Direction of the arc does not matter for the count.
            sweepAngle = Math.Abs(sweepAngle);
            if (radius <= 0 || sweepAngle < 1e-9)
            {
                return 1;
            }

            if (maxSag <= 0)
            {
                // Without a tolerance, one chord per 15°: a 90° arc gives 6 chords.
                return Math.Max(1, (int)Math.Ceiling(sweepAngle / (Math.PI / 12)));
            }

            // Δ = R(1−cos(φ/2N)) ⇒ (φ/2)/N = acos(1 − Δ/R)
            var cos = 1 - maxSag / radius;
            // Only when maxSag ≥ 2R, so even a half-turn chord stays within the tolerance.
            if (cos <= -1)
            {
                return 1; // хорда заведомо укладывается в отступ
            }

            // Clamping guards acos against rounding just outside [−1, 1]. Example: R 1, maxSag 0.1
            // gives cos 0.9, about 0.902 rad per chord, so a quarter arc needs 2 chords.
            var perChord = 2 * Math.Acos(Math.Max(-1, Math.Min(1, cos)));
            if (perChord < 1e-9)
            {
                // Tiny tolerances would give a near-zero step and an enormous count; the step is
                // floored at 0.001 rad instead.
                return Math.Max(1, (int)Math.Ceiling(sweepAngle / 0.001));
            }

            return Math.Max(1, (int)Math.Ceiling(sweepAngle / perChord));
        }

        /// <summary>
        /// Дуга → цепочка хорд равного углового шага; концы хорд лежат на дуге.
        /// </summary>
        public static List<Segment2> Chordize(Vec2 center, double radius, double startAngle, double sweepAngle, int chordCount)
        {
            var result = new List<Segment2>();
            // Zero or negative counts still yield one chord from start to end point.
            if (chordCount < 1)
            {
                chordCount = 1;
            }

            // Вершины на каждом шаге, а не кумулятивным увеличением угла:
            // иначе погрешность накапливается.
            Vec2 PointAt(double angle) => new Vec2(
                center.X + radius * Math.Cos(angle),
                center.Y + radius * Math.Sin(angle));

            var prev = PointAt(startAngle);
            for (var i = 1; i <= chordCount; i++)
            {
                // The last point is exactly startAngle + sweepAngle, so the chain ends on the arc
                // end.
                var p1 = PointAt(startAngle + sweepAngle * ((double)i / chordCount));
                result.Add(new Segment2(prev, p1) { IsArcChord = true });
                prev = p1;
            }

            return result;
        }
    }
}
