namespace LorroFen.Core.RoomElevations.Revit
{
    using Autodesk.Revit.DB;

    // A wall the user picked, with the link instance it came from when it
    // belongs to a linked model.
    public sealed class WallPick
    {
        public Wall Wall { get; set; }
        /// <summary>
        /// Null when the wall is in the host model.
        /// </summary>
        public RevitLinkInstance Link { get; set; }
        public bool Exterior { get; set; } = true;

    }
}
