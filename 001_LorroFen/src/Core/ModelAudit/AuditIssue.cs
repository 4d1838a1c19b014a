using System.Collections.Generic;

namespace LorroFen.Core.ModelAudit;

/// <summary>Одна найденная проблема — строка для панели и выгрузки.</summary>
public sealed class AuditIssue
{
    /// <summary>Ключ проверки, разобранный из <see cref="CheckId"/>.</summary>
    public AuditKind Kind
    {
        // An empty or unknown CheckId yields -1, which is not a catalog kind. AuditCatalog.Find
        // returns null for the same text.
        get => System.Enum.TryParse(CheckId, out AuditKind k) ? k : (AuditKind)(-1);
        // Kind has no storage of its own; CheckId is the only stored form.
        set => CheckId = value.ToString();
    }

    public long FamilyId { get; set; }
    public long ElementId { get; set; }
    public AuditFix Fix { get; set; }

    /// <summary>Почему исправление недоступно.</summary>
    public string? FixBlocked { get; set; }
    public long TargetId { get; set; }
    public bool Propagate { get; set; }

    /// <summary>Подсказка к проблеме.</summary>
    public string Hint { get; set; } = "";

    /// <summary>Что ещё подсветить кроме основного элемента.</summary>
    public List<long> ShowIds { get; set; } = new();

    /// <summary>
    /// Empty by default, so a new issue reports Kind -1 until Kind or CheckId is set.
    /// </summary>
    public string CheckId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Sub { get; set; } = "";
    public string Col1 { get; set; } = "";
    public string Col2 { get; set; } = "";
    public string Col3 { get; set; } = "";

    /// <summary>Для правки одного значения: имя параметра и значение.</summary>
    public string Parameter { get; set; } = "";
    public string Value { get; set; } = "";
    public string TargetName { get; set; } = "";
    public List<long> Categories { get; set; } = new();

    /// <summary>
    /// CanFix looks only at Fix. A set FixBlocked does not turn it off.
    /// </summary>
    public bool CanFix => Fix != AuditFix.None;
}
