namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>
    /// Настраиваемые отступы секущего бокса.
    /// WallOffset от стены, Up вверх, Down вниз,
    /// Side по бокам, FarClip — глубина.
    /// </summary>
    public sealed class SectionOffsets
    {
        /// <summary>Отступ от стены.</summary>
        public double WallOffset { get; set; }

        /// <summary>Вверх.</summary>
        public double Up { get; set; }

        /// <summary>Вниз.</summary>
        public double Down { get; set; }

        /// <summary>По обе стороны.</summary>
        public double Side { get; set; }

        /// <summary>Глубина вида.</summary>
        public double FarClip { get; set; }
    }
}
