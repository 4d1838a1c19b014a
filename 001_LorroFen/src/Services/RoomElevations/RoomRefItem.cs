namespace LorroFen.Services.RoomElevations
{
    /// <summary>Ссылка на помещение для выбора: Id помещения и, если оно из связи, Id связи.</summary>
    public sealed class RoomRefItem
    {
        public int RoomId { get; set; }
        /// <summary>−1 — помещение этого документа; иначе Id связи.</summary>
        public int LinkInstanceId { get; set; } = -1;
        /// <summary>
        /// The test is Id &gt; 0, so both the default −1 and 0 mean a room of this document.
        /// </summary>
        public bool FromLink => LinkInstanceId > 0;
        public RoomRefItem() { }
        /// <summary>
        /// With no link id given, the item is a room of this document.
        /// </summary>
        public RoomRefItem(int roomId, int linkInstanceId = -1)
        {
            RoomId = roomId;
            LinkInstanceId = linkInstanceId;
        }
    }
}
