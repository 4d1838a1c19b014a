/*
 * Directed plan segment with its bounding element id, arc-chord and link flags and skip reason.
 * Equality is by reference, which lets other code key dictionaries on instances.
 */
namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>Отрезок контура в плане.</summary>
    public sealed class Segment2
    {
        public Segment2()
        {
        }

        public Segment2(Vec2 p0, Vec2 p1)
        {
            P0 = p0;
            P1 = p1;
        }

        public Vec2 P0 { get; set; }
        public Vec2 P1 { get; set; }
        public long BoundingElementId { get; set; }
        public bool IsArcChord { get; set; }
        public bool FromLink { get; set; }
        public SkipReason Skip { get; set; }

        /// <summary>Единичное направление P0→P1.</summary>
        public Vec2 Direction => (P1 - P0).Normalized();

        public Vec2 Midpoint => (P0 + P1) * 0.5;

        /// <summary>
        /// Recomputed on each read from the current endpoints.
        /// </summary>
        public double Length => P0.DistanceTo(P1);
    }
}
