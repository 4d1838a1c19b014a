/*
 * Maps an AuditSeverity to a display label for a rule's settings row and back; the chosen label is
 * observable, and Severity is derived from that label's position in Options.
 */
using System;
using LorroFen.Core.ModelAudit;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.BIM.ModelAudit;

/// <summary>
/// Строка правила в окне настроек: пользователь выбирает серьёзность правила в списке.
/// </summary>
public sealed partial class SeverityRow(AuditInfo info, AuditSeverity severity) : ObservableObject
{
    public static readonly string[] Options = ["Ошибка", "Предупреждение", "К сведению"];

    public AuditInfo Info { get; } = info;
    public string Title => Info.Title;
    public string[] Choices => Options;

    /// <summary>
    /// The initial severity is clamped to the last option, so a value of 5 selects the third label.
    /// </summary>
    [ObservableProperty]
    private string _selected = Options[Math.Min((int)severity, Options.Length - 1)];

    /// <summary>
    /// A label not found in Options gives -1, which is raised to 0, the first severity.
    /// </summary>
    public AuditSeverity Severity => (AuditSeverity)Math.Max(0, Array.IndexOf(Options, Selected));
}
