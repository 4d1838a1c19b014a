/*
 * Holds the rules for assigning grouping values to model elements. Each category name maps to one
 * value, and some categories share a value. Substring-based family exceptions supply alternative
 * values, and a list gives the display order of the resulting values. A dictionary keyed by
 * category holds per-category rules for nested families. A directly constructed instance starts
 * with empty, non-null collections. CreateDefault returns a ready-made set of these rules. Both
 * the Russian category names and the values must match their counterparts exactly, since they are
 * kept as literal strings.
 */
using System;
using System.Collections.Generic;

namespace LorroFen.Models.GALVODOR.Grouping
{
    /// <summary>
    /// Acts only as a settable data holder with no validation. Duplicate category names, exceptions
    /// repeating a substring, or values missing from SortOrder are all accepted as given.
    /// Collection properties are initialised inline, so code reading a freshly constructed or
    /// partially filled instance gets empty lists and an empty dictionary instead of null. Version
    /// and TargetParameterName also carry inline defaults.
    /// </summary>
    public class GroupingRulesConfig
    {
        /// <summary>
        /// Builds a fresh instance on each call, so callers may modify the returned lists without
        /// affecting later defaults. Version and TargetParameterName are not set here, so they keep
        /// their inline defaults. The four collections are replaced with predefined content.
        /// NestedElementRules is still left as a new empty dictionary, so the default configuration
        /// defines no nested-family behaviour.
        /// </summary>
        public static GroupingRulesConfig CreateDefault()
        {
            // Mappings are many-to-one. For example, "Трубы" and "Гибкие трубы" both yield
            // "Трубопроводы", and seven signalling and communication categories collapse into
            // "Оконечные элементы". The exception substrings are stored exactly as written, with
            // the four adjective forms in lower case and "Пластиковая опора" capitalised. Each
            // exception's alternative value also appears in SortOrder. SortOrder holds sixteen
            // values, starting with "Оборудование" and ending with "Дополнительные элементы".
            // "Сантехническое оборудование" appears as a mapping value but not in this list.
            return new GroupingRulesConfig
            {
                CategoryMappings = new List<CategoryMapping>
                {
                    new CategoryMapping { CategoryName = "Арматура воздуховодов", Value = "Арматура воздуховодов" },
                    new CategoryMapping { CategoryName = "Воздухораспределители", Value = "Воздухораспределители" },
                    new CategoryMapping { CategoryName = "Воздуховоды", Value = "Воздуховоды" },
                    new CategoryMapping { CategoryName = "Гибкие воздуховоды", Value = "Воздуховоды" },
                    new CategoryMapping { CategoryName = "Соединительные детали воздуховодов", Value = "Соединительные детали воздуховодов" },
                    new CategoryMapping { CategoryName = "Материалы внутренней изоляции воздуховодов", Value = "Изоляция воздуховодов" },
                    new CategoryMapping { CategoryName = "Материалы изоляции воздуховодов", Value = "Изоляция воздуховодов" },
                    new CategoryMapping { CategoryName = "Арматура трубопроводов", Value = "Арматура трубопроводов" },
                    new CategoryMapping { CategoryName = "Спринклеры", Value = "Арматура трубопроводов" },
                    new CategoryMapping { CategoryName = "Трубы", Value = "Трубопроводы" },
                    new CategoryMapping { CategoryName = "Гибкие трубы", Value = "Трубопроводы" },
                    new CategoryMapping { CategoryName = "Соединительные детали трубопроводов", Value = "Соединительные детали трубопроводов" },
                    new CategoryMapping { CategoryName = "Материалы изоляции труб", Value = "Изоляция трубопроводов" },
                    new CategoryMapping { CategoryName = "Электрооборудование", Value = "Оборудование" },
                    new CategoryMapping { CategoryName = "Электрические приборы", Value = "Оборудование" },
                    new CategoryMapping { CategoryName = "Осветительные приборы", Value = "Осветительные приборы" },
                    new CategoryMapping { CategoryName = "Выключатели", Value = "Оконечные элементы" },
                    new CategoryMapping { CategoryName = "Датчики", Value = "Оконечные элементы" },
                    new CategoryMapping { CategoryName = "Охранная сигнализация", Value = "Оконечные элементы" },
                    new CategoryMapping { CategoryName = "Пожарная сигнализация", Value = "Оконечные элементы" },
                    new CategoryMapping { CategoryName = "Телефонные устройства", Value = "Оконечные элементы" },
                    new CategoryMapping { CategoryName = "Устройства вызова и оповещения", Value = "Оконечные элементы" },
                    new CategoryMapping { CategoryName = "Устройства связи", Value = "Оконечные элементы" },
                    new CategoryMapping { CategoryName = "Кабельные лотки", Value = "Кабельные лотки и короба" },
                    new CategoryMapping { CategoryName = "Короба", Value = "Кабельные лотки и короба" },
                    new CategoryMapping { CategoryName = "Соединительные детали кабельных лотков", Value = "Соединительные детали лотков и коробов" },
                    new CategoryMapping { CategoryName = "Соединительные детали коробов", Value = "Соединительные детали лотков и коробов" },
                    new CategoryMapping { CategoryName = "Оборудование", Value = "Оборудование" },
                    new CategoryMapping { CategoryName = "Сантехнические приборы", Value = "Сантехнические приборы" },
                    new CategoryMapping { CategoryName = "Сантехническое оборудование", Value = "Сантехническое оборудование" },
                    new CategoryMapping { CategoryName = "Обобщенные модели", Value = "Дополнительные элементы" }
                },
                FamilyExceptions = new List<FamilyException>
                {
                    new FamilyException { SearchSubstring = "гибкая", AlternativeValue = "Трубопроводы" },
                    new FamilyException { SearchSubstring = "гибкий", AlternativeValue = "Трубопроводы" },
                    new FamilyException { SearchSubstring = "гнутый", AlternativeValue = "Трубопроводы" },
                    new FamilyException { SearchSubstring = "гнутая", AlternativeValue = "Трубопроводы" },
                    new FamilyException { SearchSubstring = "Пластиковая опора", AlternativeValue = "Дополнительные элементы" }
                },
                SortOrder = new List<string>
                {
                    "Оборудование",
                    "Сантехнические приборы",
                    "Арматура воздуховодов",
                    "Арматура трубопроводов",
                    "Воздухораспределители",
                    "Воздуховоды",
                    "Трубопроводы",
                    "Соединительные детали воздуховодов",
                    "Соединительные детали трубопроводов",
                    "Изоляция воздуховодов",
                    "Изоляция трубопроводов",
                    "Осветительные приборы",
                    "Оконечные элементы",
                    "Кабельные лотки и короба",
                    "Соединительные детали лотков и коробов",
                    "Дополнительные элементы"
                },
                NestedElementRules = new Dictionary<string, NestedElementRule>()
            };
        }

        /// <summary>
        /// Версия конфигурации правил группирования
        /// </summary>
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// Название целевого параметра для группирования элементов GALVODOR
        /// </summary>
        public string TargetParameterName { get; set; } = "ADSK_Группирование";

        /// <summary>
        /// Список правил сопоставления категорий
        /// </summary>
        public List<CategoryMapping> CategoryMappings { get; set; } = new List<CategoryMapping>();

        /// <summary>
        /// Список исключений на основе названия семейства
        /// </summary>
        public List<FamilyException> FamilyExceptions { get; set; } = new List<FamilyException>();

        /// <summary>
        /// Порядок сортировки значений группирования
        /// </summary>
        public List<string> SortOrder { get; set; } = new List<string>();

        /// <summary>
        /// Словарь правил для вложенных семейств (ключ - категория)
        /// </summary>
        public Dictionary<string, NestedElementRule> NestedElementRules { get; set; } = new Dictionary<string, NestedElementRule>();
    }
}
