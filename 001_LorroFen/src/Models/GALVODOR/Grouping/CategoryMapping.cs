namespace LorroFen.Models.GALVODOR.Grouping
{
    /// <summary>
    /// Категория Revit (по отображаемому имени) и группа, которую получают её элементы.
    /// </summary>
    public class CategoryMapping
    {
        public string CategoryName { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Исключение по семейству: если имя семейства содержит подстроку, элемент получает
    /// другую группу независимо от категории.
    /// </summary>
    public class FamilyException
    {
        public string SearchSubstring { get; set; } = string.Empty;

        public string AlternativeValue { get; set; } = string.Empty;
    }
}
