/*
 * Sheet placement slot: an order plus a size around a centre.
 */
namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>Место вида на листе: порядок, габарит и центр.</summary>
    public sealed class ViewportSlot
    {
        public int Order { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Vec2 Center { get; set; }

        /// <summary>
        /// For example, centre (10, 5), width 4 and height 2 give the corners 8, 4 and 12, 6.
        /// </summary>
        public Rect2 ToRect() => new Rect2(
            Center.X - Width / 2,
            Center.Y - Height / 2,
            Center.X + Width / 2,
            Center.Y + Height / 2);
    }
}
