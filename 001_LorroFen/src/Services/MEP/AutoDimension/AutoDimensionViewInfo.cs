using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoDimension;

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>
    /// Снимок вида для окна расстановки: масштаб, количество инженерных элементов, опорные элементы по моделям,
    /// типы размеров и выбор пользователя в Revit.
    /// </summary>
    public sealed class AutoDimensionViewInfo
    {
        public string ViewName = string.Empty;
        /// <summary>
        /// Scale of the view as an integer denominator taken from the view.
        /// </summary>
        public int Scale;
        public int Pipes;
        public int Ducts;
        public int Trays;
        public bool ModPlusDimBias;
        /// <summary>выбор пользователя в Revit</summary>
        public List<ElementId> Selected = new List<ElementId>();
        /// <summary>опорные элементы, сгруппированные по моделям</summary>
        public List<DimModelInfo> Models = new List<DimModelInfo>();
        /// <summary>типы размеров</summary>
        public List<string> DimensionTypes = new List<string>();
        /// <summary>
        /// Extra text for each dimension type, keyed by the names in DimensionTypes.
        /// </summary>
        public Dictionary<string, string> DimensionTypeInfo = new Dictionary<string, string>();
        /// <summary>типы инженерки <see cref="CurveKind"/> в пределах вида (вид, название, количество)</summary>
        public List<(CurveKind Kind, string Name, int Count)> CurveTypes = new List<(CurveKind, string, int)>();
    }

    /// <summary>
    /// Reference-element counts for one model, in the view snapshot.
    /// </summary>
    public sealed class DimModelInfo
    {
        /// <summary>
        /// Identifies the model; Title is the name shown to the user.
        /// </summary>
        public string Key = string.Empty;
        public string Title = string.Empty;
        public int Walls;
        public int Columns;
        public int Grids;
    }
}
