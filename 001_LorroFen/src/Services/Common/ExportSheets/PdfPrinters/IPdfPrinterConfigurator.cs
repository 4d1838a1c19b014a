/*
 * Configure takes an output folder and a file name without extension; Restore takes nothing.
 */
#region Namespaces
#endregion

namespace LorroFen.Services.Common.ExportSheets.PdfPrinters
{
    public interface IPdfPrinterConfigurator
    {
        void Configure(string outputDirectory, string fileNameWithoutExtension);

        void Restore();
    }
}
