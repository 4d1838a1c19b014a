namespace LorroFen.Core.FittingRotation
{
    /// <summary>
    /// Коннектор элемента фитинга, описанный порт-точкой и направлением в абсолютных координатах проекта.
    /// </summary>
    public sealed class RotationPort
    {
        /// <summary>
        /// The direction is stored as given; the constructor does not normalise it.
        /// </summary>
        public RotationPort(RotationVector origin, RotationVector direction, bool isConnected)
        {
            Origin = origin;
            Direction = direction;
            IsConnected = isConnected;
        }

        /// <summary>
        /// Положение коннектора.
        /// </summary>
        public RotationVector Origin { get; }

        /// <summary>
        /// Направление коннектора.
        /// </summary>
        public RotationVector Direction { get; }

        /// <summary>
        /// Подключён ли этот коннектор к другому элементу системы.
        /// </summary>
        public bool IsConnected { get; }
    }
}
