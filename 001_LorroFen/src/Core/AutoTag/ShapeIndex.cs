/*
 * Keeps shapes in a uniform grid keyed by packed cell coordinates, so a box query only tests
 * entries in overlapping cells. Add records each covered key on the entry, and Remove uses those
 * keys to pull the entry out of exactly those buckets. Shapes or queries spanning more than
 * MaxSpan cells on an axis bypass the grid: big shapes go to a list that every query scans, and
 * big queries scan every bucket.
 */
using System;
using System.Collections.Generic;

namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// 空間索引（シーン用）。固定セルハッシュグリッド＋大物は別枠。
    /// </summary>
    internal sealed class ShapeIndex
    {
        internal sealed class Entry
        {
            public ConvexShape Shape;
            public ObstacleKind Kind;
            public long SourceId;
            public int Owner;
            /// <summary>
            /// Stamp of the last query that visited this entry, compared with the current stamp so
            /// an entry in several cells is returned once.
            /// </summary>
            internal int Stamp;
            public bool Alive = true;
            /// <summary>
            /// Keys of the buckets holding this entry; stays empty for big shapes.
            /// </summary>
            internal List<long> Cells = new List<long>();
        }

        private readonly double _cell;
        private readonly Dictionary<long, List<Entry>> _cells = new Dictionary<long, List<Entry>>();
        private readonly List<Entry> _big = new List<Entry>();
        /// <summary>
        /// Reused by every Query, so the returned list is cleared and refilled by the next call.
        /// </summary>
        private readonly List<Entry> _result = new List<Entry>();
        private const long MaxSpan = 200;
        private int _stamp;

        public ShapeIndex(double cellSize)
        {
            // Zero, negative or NaN sizes fall back to 10 so IsBig and Range never divide by zero.
            _cell = cellSize > 0 ? cellSize : 10.0;
        }

        public Entry Add(ConvexShape shape, ObstacleKind kind, long sourceId, int owner)
        {
            var e = new Entry { Shape = shape, Kind = kind, SourceId = sourceId, Owner = owner };
            if (IsBig(shape.Bounds)) { _big.Add(e); return e; }
            long x0, x1, y0, y1;
            Range(shape.Bounds, out x0, out x1, out y0, out y1);
            for (long x = x0; x <= x1; x++)
                for (long y = y0; y <= y1; y++)
                {
                    var k = Key(x, y);
                    List<Entry> b;
                    if (!_cells.TryGetValue(k, out b)) { b = new List<Entry>(); _cells[k] = b; }
                    b.Add(e);
                    e.Cells.Add(k);
                }
            return e;
        }

        public void Remove(Entry entry)
        {
            entry.Alive = false;
            _big.Remove(entry);
            foreach (var k in entry.Cells)
            {
                List<Entry> b;
                if (_cells.TryGetValue(k, out b)) b.Remove(entry);
            }
            entry.Cells.Clear();
        }

        public List<Entry> Query(Box2 box)
        {
            var result = _result;
            result.Clear();
            _stamp++; int st = _stamp;

            foreach (var e in _big)
                if (e.Alive && e.Shape.Bounds.Intersects(box)) { e.Stamp = st; result.Add(e); }

            if (IsBig(box))
            {
                // クエリが巨大: セルを総なめする方が安い
                foreach (var list in _cells.Values)
                    foreach (var e in list)
                        if (e.Alive && e.Stamp != st && e.Shape.Bounds.Intersects(box))
                        { e.Stamp = st; result.Add(e); }
                return result;
            }

            long x0, x1, y0, y1;
            Range(box, out x0, out x1, out y0, out y1);
            for (long x = x0; x <= x1; x++)
                for (long y = y0; y <= y1; y++)
                {
                    List<Entry> list;
                    if (!_cells.TryGetValue(Key(x, y), out list)) continue;
                    foreach (var e in list)
                    {
                        // An entry is stamped even when its bounds miss the box, so it is tested
                        // once however many scanned cells hold it.
                        if (!e.Alive || e.Stamp == st) continue;
                        e.Stamp = st;
                        if (e.Shape.Bounds.Intersects(box)) result.Add(e);
                    }
                }
            return result;
        }

        private bool IsBig(Box2 box)
        {
            // Example: with cell 10, a 2500-wide box spans 250 cells, over the 200 limit, so it is
            // big.
            return box.Width / _cell > MaxSpan || box.Height / _cell > MaxSpan;
        }

        private void Range(Box2 box, out long x0, out long x1, out long y0, out long y1)
        {
            // Floor keeps negative coordinates in the right cell: MinX -5 and MaxX 25 with cell 10
            // give columns -1 to 2.
            x0 = (long)Math.Floor(box.MinX / _cell);
            x1 = (long)Math.Floor(box.MaxX / _cell);
            y0 = (long)Math.Floor(box.MinY / _cell);
            y1 = (long)Math.Floor(box.MaxY / _cell);
        }

        private static long Key(long x, long y)
        {
            // x fills the high 32 bits and the low 32 bits of y fill the rest, so (1, -1) becomes
            // 0x00000001FFFFFFFF; pairs within 32-bit range never collide.
            return (x << 32) ^ (y & 0xffffffffL);
        }
    }
}
