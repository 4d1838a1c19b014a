using System;
using System.IO;
using System.Text.Json;

namespace LorroFen.Services.Common.ExportSheets.PdfPrinters
{
    /// <summary>
    /// Configurator for the Slack PDF Printer. Instead of changing driver settings it writes
    /// a "next_output.json" hint that tells the printer where to save the next PDF and,
    /// optionally, which page size to use.
    /// </summary>
    public sealed class SlackPdfPrinterConfigurator : IPdfPrinterConfigurator
    {
        private static readonly string HintFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SlackPDF",
            "next_output.json");

        /// <summary>
        /// Fixed spool location exposed for callers; this class never reads or writes it.
        /// </summary>
        public string SpoolFilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SlackPDF",
            "spool",
            "input.ps");

        /// <summary>
        /// Direct output path written to the hint file when Configure was called.
        /// </summary>
        public string DirectOutputPath { get; private set; }

        public void Configure(string outputDirectory, string fileNameWithoutExtension)
        {
            // Stored so callers can locate the produced PDF; cleared again by Restore.
            DirectOutputPath = Path.Combine(outputDirectory, fileNameWithoutExtension + ".pdf");

            // Write next_output.json with ExpiresUtc and no page size
            WriteHint(DirectOutputPath, null, null);
        }

        /// <summary>
        /// Configuration overload that also passes the exact sheet dimensions (in mm)
        /// to Slack PDF Printer through the hint file.
        /// </summary>
        public void ConfigureWithDimensions(string outputDirectory, string fileNameWithoutExtension, int widthMm, int heightMm)
        {
            DirectOutputPath = Path.Combine(outputDirectory, fileNameWithoutExtension + ".pdf");

            // Convert millimetres to PDF points (1 mm ≈ 2.83465 pt)
            double widthPts = Math.Round(widthMm * 2.83465, 2);
            double heightPts = Math.Round(heightMm * 2.83465, 2);

            WriteHint(DirectOutputPath, widthPts, heightPts);
        }

        public void Restore()
        {
            DirectOutputPath = null;

            // Clean up the hint file after printing so the next print job
            // doesn't inherit a stale output path.
            CancelHint();
        }

        private static void WriteHint(string outputPath, double? pageWidthPts, double? pageHeightPts)
        {
            var directory = Path.GetDirectoryName(HintFilePath);
            // The folder sits under ProgramData, which may require write rights there; an
            // exception here propagates to the caller.
            Directory.CreateDirectory(directory);

            object hintMessage;
            if (!pageWidthPts.HasValue || !pageHeightPts.HasValue)
            {
                hintMessage = new
                {
                    OutputPath = outputPath,
                    ExpiresUtc = DateTime.UtcNow.AddMinutes(10)
                };
            }
            else
            {
                hintMessage = new
                {
                    OutputPath = outputPath,
                    ExpiresUtc = DateTime.UtcNow.AddMinutes(10),
                    PageWidthPts = pageWidthPts.Value,
                    PageHeightPts = pageHeightPts.Value
                };
            }

            var json = JsonSerializer.Serialize(hintMessage, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Overwrites any earlier hint, so only one pending output path exists at a time.
            File.WriteAllText(HintFilePath, json);
        }

        private static void CancelHint()
        {
            try
            {
                if (File.Exists(HintFilePath))
                {
                    // Deleted after the batch so a later unrelated print is not redirected.
                    File.Delete(HintFilePath);
                }
            }
            catch
            {
                // Ignore exceptions if file is locked by service
            }
        }
    }
}
