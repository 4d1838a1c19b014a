namespace LorroFen.Models.Common.ExportSheets;

/// <summary>A report during an export: how many files of the planned ones are done, and the current one.</summary>
public sealed class ExportProgress
{
    public ExportProgress(int done, int total, string current)
    {
        Done = done;
        Total = total;
        Current = current;
    }

    public int Done { get; }

    public int Total { get; }

    public string Current { get; }
}
