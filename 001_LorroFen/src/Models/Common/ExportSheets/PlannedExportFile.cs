namespace LorroFen.Models.Common.ExportSheets;

/// <summary>
/// A file an export would write: the sheet (null for the combined PDF), the format and the full
/// path, and whether a file of that path is already there.
/// </summary>
public sealed class PlannedExportFile
{
    public SheetExportItem Item { get; set; }

    public ExportFormat Format { get; set; }

    public string Path { get; set; } = string.Empty;

    public bool Exists { get; set; }

    public bool IsCombined => Item == null;
}
