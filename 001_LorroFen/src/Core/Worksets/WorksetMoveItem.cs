namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Перенос одного элемента: из какого набора и в какой.
    /// </summary>
    public sealed class WorksetMoveItem
    {
        /// <summary>
        /// Both set ids are stored exactly as given; nothing checks that the source and target sets
        /// differ.
        /// </summary>
        public WorksetMoveItem(long elementId, string? name, int sourceWorksetId, int targetWorksetId)
        {
            ElementId = elementId;
            Name = name ?? string.Empty;
            SourceWorksetId = sourceWorksetId;
            TargetWorksetId = targetWorksetId;
        }

        public long ElementId { get; }

        public string Name { get; }

        public int SourceWorksetId { get; }

        public int TargetWorksetId { get; }
    }

    /// <summary>
    /// Что операция делает с деревом наборов: сколько наборов появляется и сколько исчезает.
    /// </summary>
    public sealed class WorksetPlanDelta
    {
        /// <summary>
        /// Both counts are stored as given, with no check that they are non-negative.
        /// </summary>
        public WorksetPlanDelta(int incoming, int outgoing)
        {
            Incoming = incoming;
            Outgoing = outgoing;
        }

        /// <summary>Сколько наборов назначения операция создаст впервые.</summary>
        public int Incoming { get; }

        /// <summary>Сколько наборов-источников из-за неё окажутся без единого элемента.</summary>
        public int Outgoing { get; }
    }
}
