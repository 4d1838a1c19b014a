using System.Collections.Generic;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry
{
    /// <summary>Обход и нумерация кольца проема — ЧИСТАЯ геометрия без Revit.</summary>
    public static class IslandLoops
    {
        /// <summary>Обход кольца против часовой; старт — грань, чья правая нормаль ближе всего к направлению up.</summary>
        public static void Orient(List<Segment2> island, Vec2 right, Vec2 up)
        {
            // The empty check avoids throwing from Normalized and RotateStart on an empty ring.
            if (island.Count == 0)
            {
                return;
            }

            ContourOrientation.EnsureDirection(island, clockwise: false);
            var best = 0;
            var bestDot = double.NegativeInfinity;
            for (var i = 0; i < island.Count; i++)
            {
                // up is normalised so the comparison depends only on direction; right is not used.
                var dot = ColumnFaces.OutwardNormal(island[i]).Dot(up.Normalized());
                if (dot > bestDot + 1e-9)
                {
                    bestDot = dot;
                    best = i;
                }
            }

            ContourOrientation.RotateStart(island, best);
        }

        /// <summary>
        /// Наружная нормаль ребра кольца: правая при неотрицательной площади,
        /// иначе левая; результат нормирован. Исходные сегменты не мутируются.
        /// </summary>
        public static Vec2 OutwardNormal(Segment2 segment, double islandSignedArea)
        {
            var d = segment.Direction;
            return (islandSignedArea >= 0 ? new Vec2(d.Y, -d.X) : new Vec2(-d.Y, d.X)).Normalized();
        }

        /// <summary>Для каждой пронумерованной грани кольца — номер следующей по обходу
        /// пронумерованной грани (для единственной такой грани — её собственный номер).</summary>
        public static Dictionary<Segment2, int> NextNumbers(
            IReadOnlyList<Segment2> ring, IReadOnlyDictionary<Segment2, int> numbers)
        {
            var result = new Dictionary<Segment2, int>();
            var n = ring.Count;
            for (var i = 0; i < n; i++)
            {
                // Unnumbered segments get no entry of their own but are stepped over as others
                // search.
                if (!numbers.TryGetValue(ring[i], out var _))
                {
                    continue;
                }

                // Going up to n steps brings the search back to the segment itself, so a lone
                // numbered face points to its own number.
                for (var step = 1; step <= n; step++)
                {
                    if (numbers.TryGetValue(ring[(i + step) % n], out var number))
                    {
                        result[ring[i]] = number;
                        break;
                    }
                }
            }

            return result;
        }
    }
}
