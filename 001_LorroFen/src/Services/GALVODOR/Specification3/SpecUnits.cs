using Autodesk.Revit.DB;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>Единицы параметров для чтения чисел в единицах проекта.</summary>
public static class SpecUnits
{
    /// <summary>True, когда у вида данных есть единицы — значение переводится в единицы отображения проекта.</summary>
    public static bool IsMeasurable(ForgeTypeId spec) => UnitUtils.IsMeasurableSpec(spec);
}
