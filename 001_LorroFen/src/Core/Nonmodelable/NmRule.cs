using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Nonmodelable
{
    /// <summary>
    /// Правило выбора: условия и необязательный диапазон толщины.
    /// </summary>
    public sealed class NmRule
    {
        /// <summary>В какую таблицу подтип кладётся.</summary>
        public NmWhere Where { get; set; }
        /// <summary>Измерительный факт, дающий объём.</summary>
        public NmMatch Match { get; set; }
        /// <summary>
        /// A null list here would make Clone throw, since it calls Select on it.
        /// </summary>
        public List<NmCondition> Conditions { get; set; } = new List<NmCondition>();
        /// <summary>
        /// Either bound may be null, meaning that side of the thickness range is open.
        /// </summary>
        public double? MinThicknessMm { get; set; }
        public double? MaxThicknessMm { get; set; }
        public bool SmokeOnly { get; set; }
        /// <summary>Длина участка трубопровода (м).</summary>
        public double TubeLengthM { get; set; } = 2d;

        /// <summary>
        /// Conditions are cloned one by one into a new list, so copies never share condition
        /// objects.
        /// </summary>
        public NmRule Clone() => new NmRule
        {
            Where = Where,
            Match = Match,
            Conditions = Conditions.Select(c => c.Clone()).ToList(),
            MinThicknessMm = MinThicknessMm,
            MaxThicknessMm = MaxThicknessMm,
            SmokeOnly = SmokeOnly,
            TubeLengthM = TubeLengthM
        };
    }
}
