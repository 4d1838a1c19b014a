namespace LorroFen.Core.AutoTag
{
    /// <summary>Линейный элемент на виде: отрезок с размером и системой.</summary>
    public sealed class LinearItem
    {
        public long Id { get; set; }
        public Vec2 Start { get; set; }
        public Vec2 End { get; set; }
        /// <summary>
        /// Size and System start out empty rather than null, because ParallelPairs concatenates and
        /// trims them.
        /// </summary>
        public string Size { get; set; } = string.Empty;
        public string System { get; set; } = string.Empty;
    }
}
