using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LorroFen.Models.Common.ExportSheets;

/// <summary>
/// One sheet of the model as the export sees it: what it is, where it sits in the sheet tree,
/// its size, the values its name template can use, and the file name the template gives it.
/// </summary>
public sealed class SheetExportItem
{
    public ElementId SheetId { get; set; } = ElementId.InvalidElementId;

    public string Number { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>The sheet's current revision; empty when it has none.</summary>
    public string Revision { get; set; } = string.Empty;

    /// <summary>Folders of the project browser above the sheet, outermost first.</summary>
    public List<string> Groups { get; set; } = new();

    /// <summary>Title block size in whole millimetres; 0 when the sheet has no title block.</summary>
    public int WidthMm { get; set; }

    public int HeightMm { get; set; }

    /// <summary>Values of the sheet's own parameters, for <c>{…}</c> tokens.</summary>
    public Dictionary<string, string> SheetValues { get; set; } = new();

    /// <summary>Values of the project information, for <c>&lt;…&gt;</c> tokens.</summary>
    public Dictionary<string, string> ProjectValues { get; set; } = new();

    /// <summary>Values of the title block (instance, then type), for <c>[…]</c> tokens.</summary>
    public Dictionary<string, string> TitleBlockValues { get; set; } = new();

    /// <summary>File name (without extension) the current template gives the sheet.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>The printer form matching the sheet size; null until resolved or when the printer has none.</summary>
    public string FormName { get; set; }

    /// <summary>True when the chosen PDF printer offers no form of the sheet's size.</summary>
    public bool FormMissing { get; set; }

    public string Label => Name.Length > 0 ? Number + " - " + Name : Number;
}
