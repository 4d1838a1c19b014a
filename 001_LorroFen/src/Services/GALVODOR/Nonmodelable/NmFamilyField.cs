using System;
using System.Collections.Generic;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Одна графа семейства-пустышки: какое свойство настроек хранит имя параметра семейства.
    /// </summary>
    public sealed class NmFamilyField
    {
        /// <summary>
        /// Each field is bound to one settings property through these accessors, so callers read
        /// and write any field by position in All without switching on its label.
        /// </summary>
        private readonly Func<NonModeledSettingsModel, string> _get;
        private readonly Action<NonModeledSettingsModel, string> _set;

        /// <summary>
        /// The constructor is private, so the only instances are the twelve in All.
        /// </summary>
        private NmFamilyField(string label, bool required, string hint,
            Func<NonModeledSettingsModel, string> get, Action<NonModeledSettingsModel, string> set)
        {
            Label = label;
            Required = required;
            Hint = hint;
            _get = get;
            _set = set;
        }

        public string Label { get; }
        public bool Required { get; }
        public string Hint { get; }

        /// <summary>
        /// A property left null reads as an empty string, so callers can compare or display the
        /// result without a null check.
        /// </summary>
        public string Get(NonModeledSettingsModel settings) => _get(settings) ?? string.Empty;

        /// <summary>
        /// A null value is stored as an empty string, which keeps Get and Set symmetric: setting
        /// null and reading back gives an empty string.
        /// </summary>
        public void Set(NonModeledSettingsModel settings, string value) => _set(settings, value ?? string.Empty);

        /// <summary>Графы в порядке окна «Настройка».</summary>
        public static IReadOnlyList<NmFamilyField> All { get; } = new[]
        {
            new NmFamilyField("Система", true, "Имя системы: по нему расчёт сопоставляет строки с размещёнными элементами.",
                s => s.SystemParameter, (s, v) => s.SystemParameter = v),
            new NmFamilyField("Позиция", false, "Номер позиции в спецификации.",
                s => s.PositionParameter, (s, v) => s.PositionParameter = v),
            new NmFamilyField("Наименование", true, "Наименование и техническая характеристика.",
                s => s.DescriptionParameter, (s, v) => s.DescriptionParameter = v),
            new NmFamilyField("Марка", false, "Тип, марка, обозначение документа.",
                s => s.MarkParameter, (s, v) => s.MarkParameter = v),
            new NmFamilyField("Код", false, "Код продукции (артикул).",
                s => s.ArticleParameter, (s, v) => s.ArticleParameter = v),
            new NmFamilyField("Завод-изготовитель", false, "Поставщик или изготовитель.",
                s => s.ManufacturerParameter, (s, v) => s.ManufacturerParameter = v),
            new NmFamilyField("Единица измерения", true, "Единица количества.",
                s => s.UnitParameter, (s, v) => s.UnitParameter = v),
            new NmFamilyField("Количество", true, "Числовой параметр количества.",
                s => s.QuantityParameter, (s, v) => s.QuantityParameter = v),
            new NmFamilyField("Масса", false, "Масса единицы, кг.",
                s => s.MassParameter, (s, v) => s.MassParameter = v),
            new NmFamilyField("Примечание", false, "Примечание строки.",
                s => s.NoteParameter, (s, v) => s.NoteParameter = v),
            new NmFamilyField("Группирование", false, "Параметр группировки спецификации (его же заполняет «Группировка»).",
                s => s.GroupingParameter, (s, v) => s.GroupingParameter = v),
            new NmFamilyField("Идентификатор категории", false, "Метка строки: «Авторасчёт», «Вручную».",
                s => s.CategoryIdentifierParameter, (s, v) => s.CategoryIdentifierParameter = v),
        };
    }
}
