using System.Collections.Generic;

namespace LorroFen.Models.Common.ExportSheets;

/// <summary>
/// What an export writes and where; also what a profile keeps.
/// </summary>
public sealed class ExportSettings
{
    public string Folder { get; set; } = string.Empty;

    public List<ExportFormat> Formats { get; set; } = new() { ExportFormat.Pdf };

    public string FileNameTemplate { get; set; } = "{Номер листа} - {Имя листа}";

    /// <summary>Name of the combined PDF of all exported sheets; empty means no combined file.</summary>
    public string CombinedTemplate { get; set; } = string.Empty;

    public CombinedPageOrder CombinedPageOrder { get; set; }

    /// <summary>PDF printer to print through; empty means the host's own PDF export.</summary>
    public string PdfPrinter { get; set; } = string.Empty;

    public PdfColorMode ColorMode { get; set; }

    /// <summary>Name of the model's DWG export setup; empty means the host's defaults.</summary>
    public string DwgSetupName { get; set; } = string.Empty;

    public SubfolderMode SubfolderMode { get; set; }

    public ExistingFilesMode ExistingFilesMode { get; set; }

    public bool RemoveInvisibleUnicode { get; set; } = true;
}
