/*
 * Counts obstacles over a regular grid and answers mean-density queries for boxes. The constructor
 * inflates each cell by `radius`, counts the shapes that truly intersect it, and builds a 2D
 * prefix-sum table. Mean then averages those counts over the clamped cell range a box covers in
 * constant time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// Плотность препятствий по сетке: для каждой ячейки — число фигур, задевающих ячейку,
    /// расширенную на радиус. Средняя плотность по прямоугольнику берётся из префиксных сумм.
    /// </summary>
    internal sealed class DensityMap
    {
        private readonly double _cell;
        private readonly double _originX;
        private readonly double _originY;
        private readonly int _nx;
        private readonly int _ny;
        private readonly double[] _sum;

        public DensityMap(Box2 bounds, double cell, double radius, Func<ShapeIndex> buildIndex)
        {
            _cell = cell;
            _originX = bounds.MinX;
            _originY = bounds.MinY;
            // At least one cell per axis, even for empty bounds.
            _nx = Math.Max(1, (int)Math.Ceiling(bounds.Width / cell));
            _ny = Math.Max(1, (int)Math.Ceiling(bounds.Height / cell));

            var values = new double[_nx * _ny];
            int nx = _nx;
            double originX = _originX;
            double originY = _originY;
            // Parallel.For gives each worker its own ShapeIndex from buildIndex. Each row writes
            // only its own slots in `values`, so no locking is needed.
            Parallel.For(0, _ny, buildIndex, (y, _, index) =>
            {
                for (int x = 0; x < nx; x++)
                {
                    var box = new Box2(
                        originX + x * cell, originY + y * cell,
                        originX + (x + 1) * cell, originY + (y + 1) * cell).Inflate(radius);
                    var shape = ConvexShape.Rect(box);
                    // Query narrows the candidates, and the exact Intersects test keeps only
                    // shapes that overlap the inflated cell.
                    values[y * nx + x] = index.Query(box).Count(e => e.Shape.Intersects(shape));
                }

                return index;
            }, _ => { });

            // An extra zero row and column let every rectangle sum use four lookups without bounds
            // checks.
            _sum = new double[(_nx + 1) * (_ny + 1)];
            for (int y = 0; y < _ny; y++)
            {
                double row = 0;
                for (int x = 0; x < _nx; x++)
                {
                    row += values[y * _nx + x];
                    // Each entry holds the sum of all cells at or before row y and column x.
                    _sum[(y + 1) * (_nx + 1) + x + 1] = _sum[y * (_nx + 1) + x + 1] + row;
                }
            }
        }

        /// <summary>Средняя плотность по ячейкам, которые задевает box.</summary>
        public double Mean(Box2 box)
        {
            // Box edges are clamped into the grid, so a box outside the grid is measured against
            // the nearest edge cells.
            int x0 = Clamp((int)Math.Floor((box.MinX - _originX) / _cell), 0, _nx - 1);
            int x1 = Clamp((int)Math.Floor((box.MaxX - _originX) / _cell), 0, _nx - 1);
            int y0 = Clamp((int)Math.Floor((box.MinY - _originY) / _cell), 0, _ny - 1);
            int y1 = Clamp((int)Math.Floor((box.MaxY - _originY) / _cell), 0, _ny - 1);
            int stride = _nx + 1;
            double total = _sum[(y1 + 1) * stride + x1 + 1]
                - _sum[y0 * stride + x1 + 1]
                - _sum[(y1 + 1) * stride + x0]
                + _sum[y0 * stride + x0];
            // Example: a box covering 2×3 cells with a total of 12 gives a mean of 2.
            return total / ((x1 - x0 + 1) * (y1 - y0 + 1));
        }

        private static int Clamp(int v, int min, int max)
        {
            return v < min ? min : (v > max ? max : v);
        }
    }
}
