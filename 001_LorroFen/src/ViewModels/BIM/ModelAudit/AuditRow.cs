/*
 * Two small row view models for the model audit window. AuditRow wraps one audit issue with its
 * group, title, severity, fix label and a flag for whether it can be shown. It exposes the issue's
 * columns for binding and a check box for fixing several rows at once. FloorRow pairs a level with
 * an editable floor name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LorroFen.Core.ModelAudit;

namespace LorroFen.ViewModels.BIM.ModelAudit;

/// <summary>Строка списка замечаний: замечание, его проверка и отметка «исправить».</summary>
public sealed partial class AuditRow(AuditIssue issue, string group, string title, AuditSeverity severity, string? fixLabel, bool showable) : ObservableObject
{
    public AuditIssue Issue { get; } = issue;
    public string Group { get; } = group;
    public string Title { get; } = title;
    public AuditSeverity Severity { get; } = severity;
    /// <summary>
    /// The severity is used as an index into SeverityRow.Options, capped at the last entry. With 3
    /// options, a severity value of 5 shows Options[2].
    /// </summary>
    public string SeverityText => SeverityRow.Options[System.Math.Min((int)Severity, SeverityRow.Options.Length - 1)];
    public string FixLabel { get; } = fixLabel ?? "";
    public bool Showable { get; } = showable;
    public string Name => Issue.Name;
    public string Sub => Issue.Sub;
    public string Col1 => Issue.Col1;
    public string Col2 => Issue.Col2;
    public string Col3 => Issue.Col3;
    public bool CanFix => Issue.CanFix;
    public string FixBlocked => Issue.FixBlocked ?? "";

    [ObservableProperty]
    private bool _isChecked;
}

/// <summary>Строка таблицы «уровень → этаж» на вкладке настроек.</summary>
public sealed partial class FloorRow(AuditLevel level, string floor) : ObservableObject
{
    public AuditLevel Level { get; } = level;
    public string Name => Level.Name;
    /// <summary>
    /// The elevation is rounded to whole millimetres and formatted in the current culture: 3149.6
    /// becomes "3150".
    /// </summary>
    public string Elevation => System.Math.Round(Level.ElevationMm).ToString("0", System.Globalization.CultureInfo.CurrentCulture);

    [ObservableProperty]
    private string _floor = floor;
}
