/*
 * Builds the default rules for one category: a name template made of rows, a quantity rule, and
 * whether the category starts enabled. Every template starts with the type comments parameter row,
 * which has an empty prefix. The switch then appends category-specific computed rows, whose
 * prefixes and suffixes are literal text placed around a computed value. SpecSettings.GetOrAdd
 * calls this whenever a profile category has no saved rules.
 */
using System.Collections.Generic;

namespace LorroFen.Core.Specification
{
    /// <summary>Типовые настройки обозначения и количества.</summary>
    public static class SpecDefaults
    {
        /// <summary>Параметр, с которого начинается имя в каждой категории.</summary>
        public const string TypeComments = "Комментарии к типоразмеру";

        public static CategoryRules For(SpecCategory category)
        {
            // This first row is a plain parameter row, not a computed one, so
            // GetReferencedParameters reports it for every category.
            var rows = new List<NameRow> { new NameRow("", TypeComments) };
            // The quantity method keeps its enum default unless a case below sets Count or Area.
            var qty = new QuantityRule();
            bool fill = true;

            switch (category)
            {
                case SpecCategory.Pipe:
                    rows.Add(new NameRow(" ⌀", "Внешний диаметр"));
                    // The outer diameter comes from a parameter row, and the wall thickness is a
                    // computed row. The "х" prefix has no surrounding spaces.
                    rows.Add(NameRow.Calc("х", "Толщина стенки"));
                    break;
                case SpecCategory.PipeFitting:
                    rows.Add(NameRow.Calc(" ", "Размер (норм.)"));
                    qty.Method = QuantityMethod.Count;
                    // Name filling and quantity filling are both switched off here. The category
                    // is also created disabled below, and SpecCategories.For excludes it from
                    // every profile list.
                    fill = false;
                    qty.Fill = false;
                    break;
                case SpecCategory.FlexPipe:
                    rows.Add(NameRow.Calc(" ⌀", "Размер (норм.)"));
                    qty.Method = QuantityMethod.Count;
                    break;
                case SpecCategory.PipeInsulation:
                    // The literal suffix " мм" is placed after the computed thickness.
                    rows.Add(NameRow.Calc(", b=", "Толщина изоляции, мм", " мм"));
                    rows.Add(NameRow.Calc(" для труб ⌀", "Диаметр трубы"));
                    break;
                case SpecCategory.Duct:
                    rows.Add(NameRow.Calc(" ", "Размер (норм.)"));
                    rows.Add(NameRow.Calc(", b=", "Толщина металла", " мм"));
                    rows.Add(NameRow.Calc(", ", "Класс герметичности"));
                    break;
                case SpecCategory.DuctFitting:
                    rows.Add(NameRow.Calc(" ", "Угол (станд.)"));
                    rows.Add(NameRow.Calc(" ", "Размер (норм.)"));
                    rows.Add(NameRow.Calc(", b=", "Толщина металла", " мм"));
                    rows.Add(NameRow.Calc(", ", "Класс герметичности"));
                    qty.Method = QuantityMethod.Count;
                    break;
                case SpecCategory.FlexDuct:
                    rows.Add(NameRow.Calc(" ", "Размер (норм.)"));
                    break;
                // Duct insulation and lining share one template and are counted by area, but only
                // DuctLining starts disabled.
                case SpecCategory.DuctInsulation:
                case SpecCategory.DuctLining:
                    rows.Add(NameRow.Calc(", b=", "Толщина изоляции, мм", " мм"));
                    qty.Method = QuantityMethod.Area;
                    break;
                case SpecCategory.CableTray:
                case SpecCategory.Conduit:
                    rows.Add(NameRow.Calc(" ", "Размер (норм.)"));
                    break;
                case SpecCategory.CableTrayFitting:
                case SpecCategory.ConduitFitting:
                    rows.Add(NameRow.Calc(" ", "Угол (станд.)"));
                    rows.Add(NameRow.Calc(" ", "Размер (норм.)"));
                    qty.Method = QuantityMethod.Count;
                    break;
            }

            // Enabled is false only for DuctLining and PipeFitting, so every other category starts
            // switched on.
            return new CategoryRules
            {
                Category = category,
                Enabled = (category != SpecCategory.DuctLining && category != SpecCategory.PipeFitting),
                Rule = new SpecRule
                {
                    Name = new NameRule { Fill = fill, Rows = rows },
                    Quantity = qty
                }
            };
        }
    }
}
