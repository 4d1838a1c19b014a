using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace LorroFen.Services.Common.ExportSheets.PdfPrinters
{
    /// <summary>
    /// Configures Bullzip PDF Printer silently through its API `config.exe` utility.
    /// Bullzip stores its settings in a shared per-user file, so we reconfigure it
    /// right before every print — each tab rewrites the whole batch of settings.
    /// </summary>
    public sealed class BullzipPdfPrinterConfigurator : IPdfPrinterConfigurator
    {
        /// <summary>
        /// Both install locations are probed in order; the first existing file wins, so a 64-bit
        /// install takes precedence over a 32-bit one.
        /// </summary>
        private static readonly string[] ConfigExeCandidates = new[]
        {
            @"C:\Program Files\Bullzip\PDF Printer\API\EXE\config.exe",
            @"C:\Program Files (x86)\Bullzip\PDF Printer\API\EXE\config.exe"
        };

        // Settings that make the printer save a file silently without prompting.
        private static readonly Dictionary<string, string> SilentSettings = new Dictionary<string, string>
        {
            ["SettingsProgram"] = "no",
            ["DisableOptionDialog"] = "yes",
            ["ShowSaveAS"] = "never",
            ["ShowSettings"] = "never",
            ["ConfirmOverwrite"] = "no",
            ["ConfirmNewFolder"] = "no",
            ["ShowPDF"] = "no",
            ["OpenFolder"] = "no",
            ["ShowProgressFinished"] = "no",
            ["SuppressErrors"] = "yes"
        };

        /// <summary>
        /// Throws when config.exe is absent, so a missing Bullzip install stops the print instead
        /// of letting a dialog appear.
        /// </summary>
        public void Configure(string outputDirectory, string fileNameWithoutExtension)
        {
            var configExe = FindConfigExe();
            if (configExe == null)
            {
                throw new FileNotFoundException(
                    "Не найдена утилита настройки Bullzip PDF Printer (config.exe). Проверьте, что Bullzip PDF Printer установлен.");
            }

            // /S = pass the setting silently, /C = commit all pending settings at once
            foreach (var setting in SilentSettings)
            {
                // One process per setting; each call waits up to five seconds and then pauses 200
                // ms, so this loop alone costs at least two seconds per sheet.
                Run(configExe, "/S", setting.Key, setting.Value);
            }

            // The output path is passed as a full file name with ".pdf" appended, so callers
            // supply the bare name only.
            var pdfPath = Path.Combine(outputDirectory, fileNameWithoutExtension + ".pdf");
            Run(configExe, "/S", "Output", pdfPath);
        }

        /// <summary>
        /// Does nothing when config.exe cannot be found, so it is harmless after a failed
        /// Configure.
        /// </summary>
        public void Restore()
        {
            var configExe = FindConfigExe();
            if (configExe == null)
            {
                return;
            }

            var startInfo = new ProcessStartInfo(configExe, "/C") { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(startInfo)?.WaitForExit(5000);
        }

        private static string FindConfigExe()
        {
            foreach (var candidate in ConfigExeCandidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void Run(string configExe, string command, string name, string value)
        {
            // Name and value are wrapped in quotes so paths with spaces reach config.exe as a
            // single argument; a value containing a quote would break this.
            var arguments = $"{command} \"{name}\" \"{value}\"";
            var startInfo = new ProcessStartInfo(configExe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var process = Process.Start(startInfo);
            // The wait is capped at five seconds; a hung config.exe is left running and the next
            // setting is sent anyway.
            process?.WaitForExit(5000);
            System.Threading.Thread.Sleep(200);
        }
    }
}
