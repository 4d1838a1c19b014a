using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.FittingRotation
{
    /// <summary>
    /// Выбирает постоянную ось поворота для элемента с коннекторами. Модуль автономен и
    /// принимает только направления портов и опорный клик: так логика не зависит от версии Revit API.
    /// </summary>
    public static class FittingRotationPlanner
    {
        private const double VerticalTolerance = 1e-6;

        /// <summary>
        /// Берёт подключённый порт, ближайший к клику в плоскости вида; если подключённых нет,
        /// выбор идёт среди всех портов с направлением. Если таких портов нет, возвращается null.
        /// </summary>
        public static RotationAxis Plan(
            IReadOnlyList<RotationPort> ports,
            RotationVector? click,
            RotationVector? viewRight,
            RotationVector? viewUp)
        {
            // Ports with a zero-length direction cannot define an axis, so they are dropped before
            // any choice is made.
            var validPorts = ports.Where(p => p.Direction.LengthSquared > 0).ToList();
            if (validPorts.Count == 0)
            {
                // Без направлений нельзя безопасно перестроить узел: возвращаем отказ.
                return null;
            }

            var candidates = validPorts.Where(p => p.IsConnected).ToList();
            if (candidates.Count == 0)
            {
                // With no connected port, the choice falls back to every port that has a
                // direction, and the axis is then reported as not connected.
                candidates = validPorts;
            }

            var selected = candidates[0];
            if (click != null)
            {
                var best = double.MaxValue;
                foreach (var port in candidates)
                {
                    var screenDistance = PlanarDistanceSquared(port.Origin - click.Value, viewRight, viewUp);
                    // Only a strictly smaller distance replaces the current pick, so on a tie the
                    // earlier port in the list is kept.
                    if (screenDistance >= best)
                    {
                        continue;
                    }
                    best = screenDistance;
                    selected = port;
                }
            }

            // Here candidates is never empty, so the flag equals selected.IsConnected; it is false
            // whenever the fallback to all ports was used.
            return new RotationAxis(
                selected.Origin,
                Canonical(selected.Direction),
                candidates.Count > 0 && selected.IsConnected);
        }

        /// <summary>
        /// Вектор и противоположный ему задают одну и ту же ось, поэтому +X и -X считаются одной осью.
        /// Ось с заметной составляющей Z делает положительной по Z, а горизонтальную — с
        /// неотрицательной преобладающей компонентой X или Y.
        /// Так один физический выбор всегда сохраняется и проверяется одним и тем же ключом.
        /// </summary>
        public static RotationVector Canonical(RotationVector direction)
        {
            var length = Math.Sqrt(direction.LengthSquared);
            if (length <= 0)
            {
                return direction;
            }

            // The tolerance scales with length, so the test compares the Z share of the direction
            // itself: for a unit vector a Z of 1e-7 still counts as horizontal.
            if (Math.Abs(direction.Z) > VerticalTolerance * length)
            {
                return direction.Z > 0 ? direction : -direction;
            }

            // When |X| equals |Y|, X decides the sign, so (-1, 1, 0) becomes (1, -1, 0).
            if (Math.Abs(direction.X) >= Math.Abs(direction.Y))
            {
                return direction.X >= 0 ? direction : -direction;
            }

            return direction.Y >= 0 ? direction : -direction;
        }

        private static double PlanarDistanceSquared(
            RotationVector delta,
            RotationVector? viewRight,
            RotationVector? viewUp)
        {
            // Both view axes must be present and non-zero to measure distance on screen; otherwise
            // the full 3D distance is used.
            if (viewRight != null && viewRight.Value.LengthSquared > 0
                && viewUp != null && viewUp.Value.LengthSquared > 0)
            {
                var x = delta.Dot(viewRight.Value);
                var y = delta.Dot(viewUp.Value);
                return x * x + y * y;
            }

            return delta.LengthSquared;
        }
    }
}
