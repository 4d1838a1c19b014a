namespace LorroFen.Models.GALVODOR.Grouping
{
    /// <summary>
    /// One rule for each category key in NestedElementRules. Suffix and FixedValue default to an
    /// empty string, not null.
    /// </summary>
    public class NestedElementRule
    {
        /// <summary>
        /// Поведение вложенного элемента
        /// </summary>
        public NestedBehavior Behavior { get; set; }

        /// <summary>
        /// Суффикс для добавления
        /// </summary>
        public string Suffix { get; set; } = string.Empty;

        /// <summary>
        /// Фиксированное значение
        /// </summary>
        public string FixedValue { get; set; } = string.Empty;
    }
}
