using Autodesk.Revit.DB;
using LorroFen.Core.AutoDimension;

namespace LorroFen.Services.MEP.AutoDimension
{
    internal static partial class DimSceneCollector
    {
        /// <summary>
        /// Ширина кривой в плане, футы: наружный диаметр трубы (если не задан — номинальный),
        /// диаметр круглого воздуховода, ширина прямоугольного или овального воздуховода и лотка.
        /// </summary>
        private static double WidthOf(MEPCurve curve)
        {
            var kind = KindOf(curve);
            if (kind == CurveKind.Pipe)
            {
                var outer = curve.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                return outer != null && outer.HasValue && outer.AsDouble() > 0 ? outer.AsDouble() : curve.Diameter;
            }
            return ShapeOf(curve, kind) == CurveShape.Round ? curve.Diameter : curve.Width;
        }
    }
}
