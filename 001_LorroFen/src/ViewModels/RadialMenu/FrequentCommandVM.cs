namespace LorroFen.ViewModels.RadialMenu
{
    /// <summary>
    /// A row of the settings window's "Часто используемые" list: a ranked command and its count.
    /// </summary>
    public class FrequentCommandVM
    {
        public string CommandId { get; init; }
        public string Title { get; init; }
        public string IconBase64 { get; init; }
        public int Count { get; init; }
    }
}
