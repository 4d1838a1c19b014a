using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry
{
    /// <summary>
    /// ЧИСТАЯ геометрия точки на биссектрисе угла контура (без Revit).
    /// Нормали заданы ориентацией обхода контура (signed shoelace): положительная площадь —
    /// обход против часовой → наружный нормаль ребра = (dy, −dx), иначе (−dy, dx).
    /// </summary>
    public static class BisectorPlacer
    {
        /// <summary>
        /// Смещает угол corner на offset наружу по сумме двух наружных нормалей
        /// ребер prev→corner и corner→next.
        /// </summary>
        public static Vec2 Place(Vec2 prev, Vec2 corner, Vec2 next, double offset, double signedArea)
        {
            var d1 = (corner - prev).Normalized();
            var d2 = (next - corner).Normalized();

            var n1 = OutwardNormal(d1, signedArea);
            var n2 = OutwardNormal(d2, signedArea);

            // нормали противоположны — берется нормаль следующего ребра
            var diag = (n1 + n2).Normalized();
            // Opposite normals, at a 180° spike, sum to zero and cannot be normalised.
            if (diag.LengthSquared < 1e-12)
            {
                diag = n2;
            }

            return corner + diag * offset;
        }

        /// <summary>Наружный перпендикуляр единичного вектора dir по знаку площади обхода.</summary>
        private static Vec2 OutwardNormal(Vec2 dir, double signedArea)
        {
            // The sign must match the contour's real direction, or the point goes inward.
            return signedArea >= 0
                ? new Vec2(dir.Y, -dir.X)
                : new Vec2(-dir.Y, dir.X);
        }
    }
}
