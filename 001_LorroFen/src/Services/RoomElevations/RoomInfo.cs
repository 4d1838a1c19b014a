using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>Room metadata and contour.</summary>
    public sealed class RoomInfo
    {
        /// <summary>
        /// Defaults are empty rather than null so a room with no data still shows blank text.
        /// </summary>
        public RoomRefItem Ref { get; set; } = new();
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public string Level { get; set; } = "";
        /// <summary>
        /// Stays null until a contour is assigned.
        /// </summary>
        public RoomContourPreview Contour { get; set; }
        /// <summary>Manually chosen start vertex, if any.</summary>
        public Vec2? ManualStart { get; set; }
        /// <summary>Number of existing elevation views for the room.</summary>
        public int ExistingViews { get; set; }
    }
}
