/*
 * The result of checking a value. Reason starts empty, while Fixed stays null unless it is set.
 */
namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Результат проверки значения.
    /// </summary>
    public sealed class ValueVerdict
    {
        public bool IsValid { get; set; }
        public string Reason { get; set; } = "";
        public string Fixed { get; set; }
    }
}
