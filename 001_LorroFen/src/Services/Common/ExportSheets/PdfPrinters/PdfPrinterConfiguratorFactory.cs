/*
 * Picks a printer configurator by a case-insensitive substring match on the printer name, and
 * tells callers whether a name is one it can handle. IsSupported checks the same four fragments
 * that Create tests, so it returns true exactly when Create would return a configurator.
 */
using System;

namespace LorroFen.Services.Common.ExportSheets.PdfPrinters
{
    public static class PdfPrinterConfiguratorFactory
    {
        /// <summary>
        /// Substrings (lower-cased) we recognise as PDF printers we can configure.
        /// </summary>
        public static readonly string[] SupportedPrinterNameFragments = new[]
        {
            "bullzip", "pdf24", "pdfcreator", "slackpdf"
        };

        /// <summary>
        /// The fragments are checked in a fixed order, so a name containing several gets the first
        /// match: "PDFCreator PDF24" yields the PDFCreator configurator. Any other name gives null,
        /// and printerName must not be null.
        /// </summary>
        public static IPdfPrinterConfigurator Create(string printerName)
        {
            if (printerName.IndexOf("bullzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new BullzipPdfPrinterConfigurator();
            }

            if (printerName.IndexOf("pdfcreator", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new PdfCreatorPdfPrinterConfigurator();
            }

            if (printerName.IndexOf("pdf24", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Pdf24PdfPrinterConfigurator();
            }

            if (printerName.IndexOf("slackpdf", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new SlackPdfPrinterConfigurator();
            }

            return null;
        }

        public static bool IsSupported(string printerName)
        {
            foreach (var fragment in SupportedPrinterNameFragments)
            {
                if (printerName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
