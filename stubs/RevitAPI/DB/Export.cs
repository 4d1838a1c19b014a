// Stand-in for the Revit API (RevitAPI.dll): exporting views to PDF and DWG, the model's DWG
// export setups, and printing. There is no drawing engine here: an export or a print writes a
// plain text file at the path the host would write, naming the format, the options and the
// sheets it holds.
using System.Collections;
using System.IO;

namespace Autodesk.Revit.DB;

public enum ColorDepthType
{
    BlackLine,
    GrayScale,
    Color,
}

public enum ExportPaperFormat
{
    Default,
    ISO_A0,
    ISO_A1,
    ISO_A2,
    ISO_A3,
    ISO_A4,
}

public abstract class BaseExportOptions
{
    /// <summary>Names of the model's saved export setups of the given format.</summary>
    public static IList<string> GetPredefinedSetupNames(Document document) =>
        document.Elements.OfType<ExportDWGSettings>().Select(s => s.Name).ToList();
}

public class DWGExportOptions : BaseExportOptions
{
    public bool MergedViews { get; set; }

    internal string SetupName { get; set; } = string.Empty;

    /// <summary>The options of the model's named DWG setup; null when there is none of that name.</summary>
    public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
        document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s.Name == setupName)?.GetDWGExportOptions();
}

/// <summary>A DWG export setup saved in the model.</summary>
public partial class ExportDWGSettings : Element
{
    internal ExportDWGSettings() { }

    public static ExportDWGSettings Create(Document document, string name)
    {
        if (document.Elements.OfType<ExportDWGSettings>().Any(s => s.Name == name))
            throw new Exceptions.ArgumentException("A DWG export setup of this name exists.");
        var setup = document.AddElement(new ExportDWGSettings());
        setup.Name = name;
        return setup;
    }

    public DWGExportOptions GetDWGExportOptions() => new() { SetupName = Name };
}

public class PDFExportOptions : BaseExportOptions
{
    /// <summary>Name of the file of a combined export, without extension.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>True: one file of all the views; false: one file per view, named "number - name".</summary>
    public bool Combine { get; set; }

    public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;

    public ExportPaperFormat PaperFormat { get; set; } = ExportPaperFormat.Default;
}

public enum PrintRange
{
    Current,
    Visible,
    Select,
}

public enum PageOrientationType
{
    Portrait,
    Landscape,
}

public enum ZoomType
{
    FitToPage,
    Zoom,
}

public class PaperSize
{
    internal PaperSize(string name) => Name = name;

    public string Name { get; }
}

public class PaperSizeSet : IEnumerable
{
    private readonly List<PaperSize> _items;

    internal PaperSizeSet(IEnumerable<PaperSize> items) => _items = items.ToList();

    public int Size => _items.Count;

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public class PrintParameters
{
    public PaperSize PaperSize { get; set; }

    public PageOrientationType PageOrientation { get; set; }

    public ZoomType ZoomType { get; set; }

    public int Zoom { get; set; } = 100;

    public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
}

public interface IPrintSetting
{
    PrintParameters PrintParameters { get; }
}

public class PrintSetting : IPrintSetting
{
    public PrintParameters PrintParameters { get; } = new();
}

public class PrintSetup
{
    public IPrintSetting CurrentPrintSetting { get; set; } = new PrintSetting();
}

/// <summary>
/// The document's printing. The printer's forms are what the host reads from the driver; here a
/// test lists them per printer. A print to file writes a plain file; a print to the printer hands
/// the sheet to the driver, which saves where it is set to (nothing is written here).
/// </summary>
public class PrintManager
{
    private readonly Document _document;

    internal PrintManager(Document document) => _document = document;

    /// <summary>The forms each printer driver offers, by printer name.</summary>
    internal static Dictionary<string, List<string>> DriverForms { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The sheets handed to each printer driver, in order.</summary>
    internal static List<(string Printer, string View)> DriverJobs { get; } = new();

    public string PrinterName { get; private set; } = string.Empty;

    public PrintRange PrintRange { get; set; }

    public bool PrintToFile { get; set; }

    public string PrintToFileName { get; set; } = string.Empty;

    public bool CombinedFile { get; set; }

    public PrintSetup PrintSetup { get; } = new();

    public PaperSizeSet PaperSizes =>
        new(DriverForms.TryGetValue(PrinterName, out var forms) ? forms.Select(f => new PaperSize(f)) : []);

    public void SelectNewPrintDriver(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) throw new Exceptions.ArgumentException("No printer name.");
        PrinterName = printerName;
    }

    public void Apply() { }

    public bool SubmitPrint(View view)
    {
        if (view == null || view.Document != _document) throw new Exceptions.ArgumentException("The view is not of this document.");
        if (PrinterName.Length == 0) throw new Exceptions.InvalidOperationException("No printer is selected.");
        var p = PrintSetup.CurrentPrintSetting.PrintParameters;
        if (PrintToFile)
        {
            var folder = Path.GetDirectoryName(PrintToFileName);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) throw new Exceptions.ArgumentException("The print file's folder does not exist.");
            Document.WritePlainFile(PrintToFileName, $"PRINT {PrinterName}\npaper: {p.PaperSize?.Name}\norientation: {p.PageOrientation}\ncolor: {p.ColorDepth}", [view]);
        }
        else
        {
            DriverJobs.Add((PrinterName, Document.ViewFileName(view)));
        }
        return true;
    }
}
