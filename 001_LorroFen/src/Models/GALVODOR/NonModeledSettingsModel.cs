namespace LorroFen.Models.GALVODOR
{
    /// <summary>
    /// Настройки семейства-пустышки немоделируемых элементов: семейство, рабочий набор,
    /// закрепление и «Параметры спецификации» — имена параметров, в которые пишутся графы.
    /// Хранятся в проекте или локальным шаблоном (JSON).
    /// </summary>
    public sealed class NonModeledSettingsModel
    {
        // --- семейство ---
        public string SelectedCategory { get; set; } = string.Empty;
        public string SelectedFamily { get; set; } = string.Empty;
        /// <summary>Типоразмер пустышки: «Семейство : Тип».</summary>
        public string SelectedFamilySymbol { get; set; } = string.Empty;

        // --- рабочий набор и закрепление ---
        public string WorksetName { get; set; } = string.Empty;
        public int WorksetId { get; set; }
        public bool PinElements { get; set; } = true;

        // --- параметры спецификации (графы) ---
        public string SystemParameter { get; set; } = "ADSK_Система_Имя";
        public string PositionParameter { get; set; } = "ADSK_Позиция";
        public string DescriptionParameter { get; set; } = "ADSK_Наименование";
        public string MarkParameter { get; set; } = "ADSK_Марка";
        public string ArticleParameter { get; set; } = "ADSK_Код изделия";
        public string ManufacturerParameter { get; set; } = "ADSK_Завод-изготовитель";
        public string UnitParameter { get; set; } = "ADSK_Единица измерения";
        public string QuantityParameter { get; set; } = "ADSK_Количество";
        public string MassParameter { get; set; } = "ADSK_Масса";
        public string NoteParameter { get; set; } = "ADSK_Примечание";
        public string GroupingParameter { get; set; } = "ADSK_Группирование";
        /// <summary>Параметр с идентификатором категории строки («Авторасчёт», «Вручную»...).</summary>
        public string CategoryIdentifierParameter { get; set; } = "ADSK_Категория";
    }
}
