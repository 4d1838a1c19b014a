using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry
{
    /// <summary>
    /// Прямоугольное сечение колонны в плане → 4 грани, обход против часовой.
    /// Стартовая грань — та, чья нормаль ближе всего к направлению up.
    /// </summary>
    public static class ColumnFaces
    {
        /// <summary>
        /// 4 грани против часовой; center/axisX/axisY — мировые,
        /// min/max — локальные координаты относительно центра по осям колонны.
        /// </summary>
        public static List<Segment2> Build(Vec2 center, Vec2 axisX, Vec2 axisY, Vec2 min, Vec2 max, Vec2 up)
        {
            axisX = axisX.Normalized();
            axisY = axisY.Normalized();
            Vec2 W(double x, double y) => center + axisX * x + axisY * y;
            // Corners follow +X then +Y around the local box, which is counter-clockwise only when
            // axisY is to the left of axisX; EnsureDirection corrects the rest.
            var corners = new List<Vec2> { W(min.X, min.Y), W(max.X, min.Y), W(max.X, max.Y), W(min.X, max.Y) };
            var segments = Enumerable.Range(0, 4)
                .Select(i => new Segment2(corners[i], corners[(i + 1) % 4]))
                .ToList();
            ContourOrientation.EnsureDirection(segments, clockwise: false);
            var best = 0;
            var bestDot = double.NegativeInfinity;
            for (var i = 0; i < segments.Count; i++)
            {
                var dot = OutwardNormal(segments[i]).Dot(up);
                // The 1e-9 margin keeps the earlier face on ties, so the result is stable when two
                // faces face up equally.
                if (dot > bestDot + 1e-9)
                {
                    bestDot = dot;
                    best = i;
                }
            }
            ContourOrientation.RotateStart(segments, best);
            return segments;
        }

        /// <summary>Правая нормаль направления грани; при обходе против часовой — наружная.</summary>
        public static Vec2 OutwardNormal(Segment2 side)
        {
            var d = side.Direction;
            // Right-hand normal: for direction (1, 0) it gives (0, −1).
            return new Vec2(d.Y, -d.X);
        }
    }
}
