using System.Collections.Generic;

namespace LorroFen.Models.MEP
{
    /// <summary>
    /// Qué datos hay calculados en un sistema.
    /// </summary>
    public enum SystemCalcLevel
    {
        /// <summary>
        /// The values are bit flags, so several levels can be combined with OR.
        /// </summary>
        None = 0,
        Flow = 1,
        Volume = 2,
        Performance = 4,
        /// <summary>
        /// All is -1 so every bit is set, and any flag tested against it reads as present.
        /// </summary>
        All = -1
    }

    /// <summary>Tipo de sistema a recalcular.</summary>
    public enum SystemKind
    {
        Pipe,
        Duct
    }

    /// <summary>Фильтр окна по виду систем; All — нулевое значение, с него окно начинается.</summary>
    public enum SystemKindFilter
    {
        All,
        Pipe,
        Duct
    }

    /// <summary>Тип системы проекта и его режим расчётов, как его видит окно.</summary>
    public class SystemCalcTypeInfo
    {
        public long ElementIdValue { get; set; }
        public string Name { get; set; } = "";
        public SystemKind Kind { get; set; }

        /// <summary>Сколько систем этого типа в модели; 0 — тип не используется.</summary>
        public int InstanceCount { get; set; }
        public string Classification { get; set; } = "";
        public SystemCalcLevel Level { get; set; }

        /// <summary>Режимы, которые принимает тип с его классификацией.</summary>
        public IEnumerable<SystemCalcLevel> AvailableLevels { get; set; } = new List<SystemCalcLevel>();
    }

    /// <summary>Новый режим расчётов для типа системы.</summary>
    public class SystemCalcChange
    {
        public long ElementIdValue { get; set; }
        public SystemCalcLevel Level { get; set; }
    }
}
