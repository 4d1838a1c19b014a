/*
 * Holds a room or other contour for preview and re-orients it on demand. The constructor
 * deep-copies every segment and island ring, so Recompute can reverse, swap endpoints and rotate
 * these lists in place without changing the caller's segments; doors are kept by reference.
 * Recompute acts only on room previews and takes Source from the start-corner result.
 */
using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.RoomElevations.Geometry;

namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>
    /// Контур помещения для превью: внешний полигон + кольца проемов,
    /// двери, источник стартового угла и правый/верхний базисы страницы.
    /// Хранит копии переданных граней.
    /// </summary>
    public sealed class RoomContourPreview
    {
        private readonly List<Segment2> _segments;
        private readonly List<List<Segment2>> _islands;

        public RoomContourPreview(
            IEnumerable<Segment2> segments,
            IReadOnlyList<DoorCandidate> doors,
            StartCornerSource source,
            Vec2 right,
            Vec2 up,
            IEnumerable<IEnumerable<Segment2>>? islands = null,
            PreviewKind kind = PreviewKind.Room,
            bool closed = true)
        {
            Kind = kind;
            Closed = closed;
            // Copy carries over every property of Segment2, so skip marks and arc-chord flags
            // survive.
            _segments = segments.Select(Copy).ToList();
            _islands = (islands ?? System.Linq.Enumerable.Empty<IEnumerable<Segment2>>())
                .Select(l => l.Select(Copy).ToList()).ToList();
            Doors = doors;
            Source = source;
            Right = right;
            Up = up;
        }

        public IReadOnlyList<Segment2> Segments => _segments;
        public IReadOnlyList<IReadOnlyList<Segment2>> Islands => _islands;
        public IReadOnlyList<DoorCandidate> Doors { get; }
        public PreviewKind Kind { get; }
        public bool Closed { get; }
        public StartCornerSource Source { get; private set; }
        public Vec2 Right { get; }
        public Vec2 Up { get; }

        /// <summary>
        /// Приводит грани к настройкам: направление обхода и стартовая грань по правилу;
        /// кольца проемов ориентируются заново. Только для помещения.
        /// </summary>
        public void Recompute(bool clockwise, StartCornerRule rule, Vec2? manualStart)
        {
            // Non-room previews keep their segments exactly as they were passed in.
            if (Kind != PreviewKind.Room)
            {
                return;
            }
            // Direction is set first because the chosen start index refers to the list after
            // reversal.
            ContourOrientation.EnsureDirection(_segments, clockwise);
            var chosen = StartCornerResolver.Resolve(_segments, rule, manualStart, Doors, Right, Up);
            ContourOrientation.RotateStart(_segments, chosen.Index);
            Source = chosen.Source;
            foreach (var island in _islands)
            {
                // Island rings are always turned counterclockwise, whatever the clockwise setting.
                IslandLoops.Orient(island, Right, Up);
            }
        }

        /// <summary>Начальная вершина грани с индексом step (по модулю числа граней).</summary>
        public Vec2 CornerAfter(int step)
        {
            var n = _segments.Count;
            // The double modulo also maps negative steps: with 4 faces, step -1 gives index 3. An
            // empty contour makes the modulo throw.
            return _segments[((step % n) + n) % n].P0;
        }

        private static Segment2 Copy(Segment2 s) => new Segment2(s.P0, s.P1)
        {
            BoundingElementId = s.BoundingElementId,
            IsArcChord = s.IsArcChord,
            FromLink = s.FromLink,
            Skip = s.Skip,
        };
    }
}
