namespace LorroFen.Core.Worksets
{
    /// <summary>Итоги по набору: только количество, без деталей — аудиту хватает этого.</summary>
    public sealed class WorksetContentTally
    {
        public WorksetContentTally(int external, int datum, int model)
        {
            External = external;
            Datum = datum;
            Model = model;
        }

        public int External { get; }
        public int Datum { get; }
        public int Model { get; }
        /// <summary>
        /// Every element falls into exactly one of the three counters, so Total equals the number
        /// of elements tallied.
        /// </summary>
        public int Total => External + Datum + Model;
    }
}
