/*
 * Represents convex vertex sets and tests them for overlap. Factories build segments, axis-aligned
 * and rotated rectangles, thick segments and hulls. Intersects first rejects by bounding box and
 * then runs a separating-axis test along each shape's own edge normals. Edges that only touch
 * count as not intersecting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// Выпуклая фигура габарита: текст тега, выноска, элемент модели или прямая,
    /// занимающая на листе отрезок.
    /// </summary>
    public sealed class ConvexShape
    {
        /// <summary>
        /// An absolute tolerance on unit axes; Separates multiplies it by the axis length because
        /// axes are not normalised.
        /// </summary>
        private const double Eps = 1e-6;

        public Vec2[] Points { get; }
        public Box2 Bounds { get; }

        /// <summary>
        /// The array is stored as passed and Bounds is computed once here, so changing the array
        /// later would leave Bounds stale.
        /// </summary>
        private ConvexShape(Vec2[] points)
        {
            if (points.Length == 0)
            {
                throw new ArgumentException("Фигура без вершин", nameof(points));
            }

            Points = points;
            Bounds = Box2.FromPoints(points);
        }

        public static ConvexShape Segment(Vec2 a, Vec2 b)
        {
            return new ConvexShape(new[] { a, b });
        }

        public static ConvexShape Rect(Box2 box)
        {
            return new ConvexShape(new[]
            {
                new Vec2(box.MinX, box.MinY), new Vec2(box.MaxX, box.MinY),
                new Vec2(box.MaxX, box.MaxY), new Vec2(box.MinX, box.MaxY),
            });
        }

        public static ConvexShape OrientedRect(Vec2 center, double halfW, double halfH, double angle)
        {
            var ux = Vec2.FromAngle(angle) * halfW;
            var uy = Vec2.FromAngle(angle).Perp() * halfH;
            return new ConvexShape(new[]
            {
                center - ux - uy, center + ux - uy, center + ux + uy, center - ux + uy,
            });
        }

        /// <summary>Отрезок с толщиной: прямоугольник вдоль отрезка шириной 2·halfWidth.</summary>
        public static ConvexShape ThickSegment(Vec2 a, Vec2 b, double halfWidth)
        {
            var d = b - a;
            // A zero-length segment becomes a square of half-side halfWidth around `a`.
            if (d.Length < 1e-9)
            {
                return OrientedRect(a, halfWidth, halfWidth, 0);
            }

            // With no width, a plain two-point segment is returned instead of a flat rectangle.
            if (halfWidth < 1e-9)
            {
                return Segment(a, b);
            }

            var n = d.Normalized().Perp() * halfWidth;
            return new ConvexShape(new[] { a - n, b - n, b + n, a + n });
        }

        /// <summary>Выпуклая оболочка набора точек.</summary>
        public static ConvexShape Hull(IEnumerable<Vec2> points)
        {
            return new ConvexShape(ConvexHull(points));
        }

        public static ConvexShape FromConvexPoints(IList<Vec2> points)
        {
            // Больше двух точек — через оболочку, чтобы фигура не получилась самопересекающейся.
            return points.Count > 2 ? new ConvexShape(ConvexHull(points)) : new ConvexShape(points.ToArray());
        }

        public bool Intersects(ConvexShape other)
        {
            // The cheap box test settles most far-apart pairs before any projections are made.
            if (!Bounds.Intersects(other.Bounds))
            {
                return false;
            }

            // Both shapes' axes are tried, because an axis from either shape can be the one that
            // separates them.
            return !HasSeparatingAxis(this, other) && !HasSeparatingAxis(other, this);
        }

        /// <summary>Фигура целиком внутри box.</summary>
        public bool IsInside(Box2 box)
        {
            return box.Contains(Bounds);
        }

        private static bool HasSeparatingAxis(ConvexShape a, ConvexShape b)
        {
            var ap = a.Points;
            // A single point contributes no axes, so the other shape's axes decide.
            if (ap.Length == 1)
            {
                // У точки своих осей нет.
                return false;
            }

            // A segment has no closed edges, so both its normal and its direction are tested as
            // axes.
            if (ap.Length == 2)
            {
                var d = ap[1] - ap[0];
                return Separates(d.Perp(), a, b) || Separates(d, a, b);
            }

            for (int i = 0; i < ap.Length; i++)
            {
                // Edge normals separate the shapes regardless of winding, because only the
                // projection intervals matter.
                var edge = ap[(i + 1) % ap.Length] - ap[i];
                if (Separates(edge.Perp(), a, b))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Separates(Vec2 axis, ConvexShape a, ConvexShape b)
        {
            if (axis.Length < 1e-12)
            {
                return false;
            }

            Project(a.Points, axis, out double aMin, out double aMax);
            Project(b.Points, axis, out double bMin, out double bMax);
            double touch = Eps * axis.Length;
            // Обе проекции вырождены в точку: разделяет только несовпадение этих точек.
            if (aMax - aMin < touch && bMax - bMin < touch)
            {
                // Example: two points projecting to 3 and 3 are not separated, while 3 and 4 are.
                return Math.Abs(aMin - bMin) > touch;
            }

            // Касание в одну точку пересечением не считается.
            return aMax <= bMin + touch || bMax <= aMin + touch;
        }

        private static void Project(Vec2[] points, Vec2 axis, out double min, out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            foreach (var p in points)
            {
                double v = Vec2.Dot(p, axis);
                if (v < min)
                {
                    min = v;
                }

                if (v > max)
                {
                    max = v;
                }
            }
        }

        /// <summary>Оболочка Andrew monotone chain, минимальный набор вершин против часовой стрелки.</summary>
        public static Vec2[] ConvexHull(IEnumerable<Vec2> source)
        {
            // Monotone chain needs points sorted by X and then Y. Only consecutive near-duplicates
            // in that order are dropped.
            var sorted = source.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            var unique = new List<Vec2>(sorted.Count);
            foreach (var p in sorted)
            {
                if (unique.Count == 0 || Vec2.Distance(unique[unique.Count - 1], p) > 1e-9)
                {
                    unique.Add(p);
                }
            }

            // With two or fewer distinct points the result is the points themselves, as a segment
            // or a single point.
            if (unique.Count <= 2)
            {
                return unique.ToArray();
            }

            var hull = new Vec2[unique.Count * 2];
            int k = 0;
            for (int i = 0; i < unique.Count; i++)
            {
                // The lower chain. The `<= 1e-12` test also pops collinear points, so only corners
                // remain.
                while (k >= 2 && Vec2.Cross(hull[k - 1] - hull[k - 2], unique[i] - hull[k - 2]) <= 1e-12)
                {
                    k--;
                }

                hull[k++] = unique[i];
            }

            // The upper chain. `t` stops the popping from reaching back into the finished lower
            // chain.
            for (int i = unique.Count - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && Vec2.Cross(hull[k - 1] - hull[k - 2], unique[i] - hull[k - 2]) <= 1e-12)
                {
                    k--;
                }

                hull[k++] = unique[i];
            }

            // The last point repeats the first, so it is cut off.
            var result = hull.Take(k - 1).ToArray();
            // Все точки на одной прямой: оболочка вырождается в отрезок между крайними точками.
            return result.Length < 2 ? new[] { unique[0], unique[unique.Count - 1] } : result;
        }
    }
}
