using System.Collections.Generic;

namespace LorroFen.Models.Common.ExportSheets;

/// <summary>What an export did: the files written, the names skipped because they existed, and the failures.</summary>
public sealed class ExportResult
{
    public List<string> CreatedFiles { get; } = new();

    /// <summary>File names left as they were because a file of that name was already there.</summary>
    public List<string> Skipped { get; } = new();

    public List<ExportIssue> Issues { get; } = new();

    public int SuccessCount => CreatedFiles.Count;
}

/// <summary>One failure of an export: the sheet (or file) and why.</summary>
public sealed class ExportIssue
{
    public ExportIssue(string sheetLabel, string message)
    {
        SheetLabel = sheetLabel;
        Message = message;
    }

    public string SheetLabel { get; }

    public string Message { get; }
}
