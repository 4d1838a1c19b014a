namespace LorroFen.Core.FittingRotation
{
    /// <summary>
    /// Ось поворота фитинга, возвращается из ротатора.
    /// </summary>
    public sealed class RotationAxis
    {
        /// <summary>
        /// The constructor is internal, so only code in this assembly can create axes.
        /// </summary>
        internal RotationAxis(RotationVector pivot, RotationVector direction, bool onConnected)
        {
            Pivot = pivot;
            Direction = direction;
            OnConnected = onConnected;
        }

        /// <summary>
        /// Точка опоры оси поворота.
        /// </summary>
        public RotationVector Pivot { get; }

        /// <summary>
        /// Направление оси поворота.
        /// </summary>
        public RotationVector Direction { get; }

        /// <summary>
        /// Точка опоры совпадает с подключённым коннектором.
        /// </summary>
        public bool OnConnected { get; }
    }
}
