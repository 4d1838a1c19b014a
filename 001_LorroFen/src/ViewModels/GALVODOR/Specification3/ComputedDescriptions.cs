/*
 * Maps the name of a computed palette value to its Russian tooltip text. An unrecognized name is
 * returned unchanged, so a new computed value still shows its own name as its hint.
 */
using LorroFen.Core.Specification;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>Подсказки к вычисляемым значениям палитры.</summary>
    public static class ComputedDescriptions
    {
        /// <summary>
        /// The cases match against ComputedValues members, which a switch pattern accepts only when
        /// they are constants. Null falls to the discard arm and comes back as null.
        /// </summary>
        public static string Of(string computedName) => computedName switch
        {
            ComputedValues.WallThickness => "Толщина стенки трубы, мм — из сортамента или по наружному и внутреннему Ø",
            ComputedValues.Nominal => "Условный проход Ду трубы",
            ComputedValues.NormalizedSize => "Размер сечения без лишних нулей: Ø200 или 500×300",
            ComputedValues.StandardAngle => "Угол отвода, приведённый к ближайшему стандартному («Справочники»)",
            ComputedValues.MetalThickness => "Толщина металла воздуховода по таблицам «Справочников»",
            ComputedValues.Airtightness => "Текст класса герметичности из «Справочников»",
            ComputedValues.SurfaceArea => "Площадь поверхности, м²",
            ComputedValues.InsulationThickness => "Толщина слоя изоляции, мм",
            ComputedValues.HostDiameter => "Диаметр трубы, на которой лежит изоляция",
            ComputedValues.HostName => "Наименование элемента-основы изоляции",
            ComputedValues.PieceLength => "Длина изделия по сортаменту — для «По мерным длинам»",
            _ => computedName
        };
    }
}
