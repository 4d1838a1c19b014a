using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry
{
    /// <summary>
    /// Приведение обхода контура к настройкам пользователя: направление и стартовая грань.
    /// ЧИСТЫЙ класс (без Revit). Изменяет переданный список.
    /// </summary>
    public static class ContourOrientation
    {
        /// <summary>
        /// Знак площади (shoelace) по последовательности вершин: положительный — обход
        /// против часовой стрелки в координатах чертежа (X вправо, Y вверх).
        /// </summary>
        public static double SignedArea(IReadOnlyList<Vec2> vertices)
        {
            // Fewer than three vertices give area 0, which counts as counter-clockwise.
            if (vertices == null || vertices.Count < 3)
            {
                return 0;
            }

            double sum = 0;
            for (var i = 0; i < vertices.Count; i++)
            {
                var a = vertices[i];
                var b = vertices[(i + 1) % vertices.Count];
                // Shoelace term; the unit square (0,0),(1,0),(1,1),(0,1) sums to 2, so the area is
                // +1.
                sum += a.X * b.Y - b.X * a.Y;
            }

            return sum / 2.0;
        }

        /// <summary>Обход по часовой: signed площадь отрицательна.</summary>
        public static bool IsClockwise(IReadOnlyList<Vec2> vertices) => SignedArea(vertices) < 0;

        /// <summary>
        /// Приводит обход к выбранному направлению: при несовпадении разворачивает порядок
        /// сегментов и меняет местами концы каждого сегмента (P0 = бывший P1).
        /// </summary>
        public static void EnsureDirection(List<Segment2> segments, bool clockwise)
        {
            if (segments == null || segments.Count == 0)
            {
                return;
            }

            // Only start points are used, so the contour is assumed closed and continuous.
            var vertices = new List<Vec2>(segments.Count);
            foreach (var s in segments)
            {
                vertices.Add(s.P0);
            }

            // A zero-area contour counts as counter-clockwise and is reversed when clockwise is
            // asked for.
            if (IsClockwise(vertices) == clockwise)
            {
                return;
            }

            // Both the list order and each segment's ends must flip, or P1 of one would stop
            // meeting P0 of the next.
            segments.Reverse();
            foreach (var s in segments)
            {
                var t = s.P0;
                s.P0 = s.P1;
                s.P1 = t;
            }
        }

        /// <summary>
        /// Поворачивает обход с индекса стартовой грани: после поворота segments[startIndex]
        /// становится первой.
        /// </summary>
        public static void RotateStart(List<Segment2> segments, int startIndex)
        {
            if (segments == null || segments.Count == 0)
            {
                return;
            }

            var n = segments.Count;
            // Any integer is accepted: with 4 segments, −1 becomes 3 and 5 becomes 1.
            startIndex = ((startIndex % n) + n) % n;
            if (startIndex == 0)
            {
                return;
            }

            var rotated = new List<Segment2>(n);
            for (var i = 0; i < n; i++)
            {
                rotated.Add(segments[(startIndex + i) % n]);
            }

            // Refilled in place so the caller's list reference sees the new order.
            segments.Clear();
            segments.AddRange(rotated);
        }
    }
}
