namespace LorroFen.Core.ModelAudit;

/// <summary>Описание одной встроенной проверки: тексты для панели, столбцы, серьёзность по умолчанию.</summary>
public sealed class AuditInfo
{
    public AuditKind Kind { get; set; }
    public string Group { get; set; } = "";
    public string Title { get; set; } = "";
    public string Why { get; set; } = "";
    public string How { get; set; } = "";
    /// <summary>Подпись кнопки исправления; null — проверка только показывает.</summary>
    public string? FixLabel { get; set; }
    /// <summary>Заголовки четырёх столбцов таблицы.</summary>
    public string[] Columns { get; set; } = { "", "", "", "" };
    public AuditSeverity DefaultSeverity { get; set; }
    /// <summary>Проверка всей модели: область «Вид» и «Выбранное» её не сужают.</summary>
    public bool ModelWide { get; set; }
    /// <summary>Строковый идентификатор — имя <see cref="Kind"/>; его пишет AuditIssue.CheckId.</summary>
    public string Id { get; set; } = "";
    /// <summary>Какой столбец подсветить (0 — никакой).</summary>
    public int Highlight { get; set; }
    /// <summary>Можно ли показать элемент строки в модели.</summary>
    public bool Showable { get; set; }
}
