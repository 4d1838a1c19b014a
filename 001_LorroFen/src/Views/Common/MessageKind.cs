namespace LorroFen.Views.Common
{
    /// <summary>Вид сообщения: задаёт значок и цвет <see cref="MessageDialog"/>.</summary>
    public enum MessageKind
    {
        Info,
        Warning,
        Error,
        Question,
    }
}
