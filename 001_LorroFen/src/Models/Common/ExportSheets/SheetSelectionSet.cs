using System.Collections.Generic;

namespace LorroFen.Models.Common.ExportSheets;

/// <summary>
/// A named list of sheets: a sheet set of the host's print settings or one of the user's own.
/// Sheets are kept by number, so an own set survives the sheets being recreated.
/// </summary>
public sealed class SheetSelectionSet
{
    public string Name { get; set; } = string.Empty;

    public List<string> SheetNumbers { get; set; } = new();

    /// <summary>True for the user's own set (it can be deleted); false for a set of the model.</summary>
    public bool IsOwn { get; set; }
}
