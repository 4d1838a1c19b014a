using System.Collections.Generic;

namespace LorroFen.Models.Common.ExportSheets;

/// <summary>
/// What the export window keeps between sessions on this computer: the profiles by name, the one
/// in use, and the recently used name tokens.
/// </summary>
public sealed class ExportSettingsStore
{
    public const string DefaultProfile = "По умолчанию";

    public Dictionary<string, ExportSettings> Profiles { get; set; } = new();

    public string ActiveProfile { get; set; } = DefaultProfile;

    public List<string> RecentParams { get; set; } = new();
}
