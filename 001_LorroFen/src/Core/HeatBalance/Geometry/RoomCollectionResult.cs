using System.Collections.Generic;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Core.HeatBalance.Resistance;

namespace LorroFen.Core.HeatBalance.Geometry
{
    /// <summary>
    /// Итог сбора: помещения с ограждениями, теплотехнические данные элементов ограждений
    /// и ключи их типов (для кеша R) — всё по id элемента.
    /// </summary>
    public class RoomCollectionResult
    {
        public List<RoomData> Rooms { get; } = new List<RoomData>();
        public IDictionary<long, IElementThermalData> ThermalData { get; } = new Dictionary<long, IElementThermalData>();
        public IDictionary<long, string> TypeCacheKeys { get; } = new Dictionary<long, string>();
    }
}
