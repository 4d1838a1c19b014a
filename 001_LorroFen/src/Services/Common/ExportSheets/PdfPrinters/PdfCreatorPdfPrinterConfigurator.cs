using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace LorroFen.Services.Common.ExportSheets.PdfPrinters
{
    /// <summary>
    /// Configures PDFCreator autosave via registry conversion-profile 0
    /// (`HKEY_CURRENT_USER\Software\pdfforge\PDFCreator\Settings\ConversionProfiles\0`).
    /// PDFCreator reads that key again at every job, so a single configuration per tab batch
    /// is reliable. Previous values are remembered and restored after the batch so that this
    /// stays transparent to the user.
    ///
    /// In PDFCreator, `<InputFilename>` is the built-in token for the print job's document
    /// name (no dot required). Use it in `FileNameTemplate` so the PDF always matches the
    /// expected staging name regardless of the locale-specific sheet number suffix.
    /// </summary>
    public sealed class PdfCreatorPdfPrinterConfigurator : IPdfPrinterConfigurator
    {
        private const string ProfileKeyPath =
            @"Software\pdfforge\PDFCreator\Settings\ConversionProfiles\0";

        /// <summary>
        /// Keys use "SubKey.ValueName" only for disambiguation; the SubKey in the tuple is what
        /// Restore actually uses to locate the value.
        /// </summary>
        private Dictionary<string, (string SubKey, object Value)> _previousValues;

        public void Configure(string outputDirectory, string fileNameWithoutExtension)
        {
            // PDFCreator registry stores paths with backslashes escaped as double backslashes.
            var targetDirectoryRegValue = outputDirectory.Replace("\\", @"\\");

            // Using CreateSubKey opens the key, or creates it if it doesn't exist
            using (var key = Registry.CurrentUser.CreateSubKey(ProfileKeyPath, writable: true)
                            ?? throw new IOException(
                                $@"Не удалось открыть ключ реестра HKCU\{ProfileKeyPath}."))
            using (var autoSaveSubKey = key.CreateSubKey("AutoSave", true))
            using (var openViewerSubKey = key.CreateSubKey("OpenViewer", true))
            {
                // Snapshot is taken before the writes below; calling Configure twice without
                // Restore overwrites it with this class's own values and loses the user's
                // originals.
                _previousValues = new Dictionary<string, (string SubKey, object Value)>
                {
                    ["AutoSave.Enabled"] = ("AutoSave", autoSaveSubKey.GetValue("Enabled")),
                    ["TargetDirectory"] = ("", key.GetValue("TargetDirectory")),
                    ["FileNameTemplate"] = ("", key.GetValue("FileNameTemplate")),
                    ["OpenViewer.Enabled"] = ("OpenViewer", openViewerSubKey.GetValue("Enabled")),
                    ["OpenViewer.OpenWithPdfArchitect"] = ("OpenViewer", openViewerSubKey.GetValue("OpenWithPdfArchitect"))
                };

                // `<InputFilename>` is PDFCreator's built-in token for the print
                // job's document name (no dot suffix).
                autoSaveSubKey.SetValue("Enabled", "True");
                // Stored with doubled backslashes, e.g. C:\Out becomes C:\\Out.
                key.SetValue("TargetDirectory", targetDirectoryRegValue);
                // The PDF's name comes from the print job name, so fileNameWithoutExtension is not
                // used here; the caller must name the job accordingly.
                key.SetValue("FileNameTemplate", "<InputFilename>");
                openViewerSubKey.SetValue("Enabled", "False");
                openViewerSubKey.SetValue("OpenWithPdfArchitect", "False");
            }
        }

        public void Restore()
        {
            if (_previousValues == null)
            {
                return;
            }

            // Open the main profile key (fail silently if it doesn't exist)
            using (var key = Registry.CurrentUser.OpenSubKey(ProfileKeyPath, writable: true))
            {
                if (key == null)
                {
                    return;
                }

                // Restore all recorded settings
                foreach (var kvp in _previousValues)
                {
                    string valueName = kvp.Key;
                    string subKeyName = kvp.Value.SubKey;
                    // A null original means the value did not exist before Configure and is
                    // deleted rather than set.
                    object originalValue = kvp.Value.Value;

                    // Extract just the value name if it was recorded as "Folder.ValueName"
                    string cleanValueName = valueName.Contains('.')
                        ? valueName.Substring(valueName.IndexOf('.') + 1)
                        : valueName;

                    RegistryKey targetKey = null;

                    if (!string.IsNullOrEmpty(subKeyName))
                    {
                        // It's under a subfolder!
                        targetKey = key.OpenSubKey(subKeyName, writable: true);
                    }
                    else
                    {
                        // It's on the root folder
                        targetKey = key;
                    }

                    if (targetKey != null)
                    {
                        if (originalValue == null)
                        {
                            targetKey.DeleteValue(cleanValueName, throwOnMissingValue: false);
                        }
                        else
                        {
                            targetKey.SetValue(cleanValueName, originalValue);
                        }

                        // Only dispose if we actually opened a subfolder
                        if (!string.IsNullOrEmpty(subKeyName))
                        {
                            // The root key is owned by the outer using, so only opened subkeys are
                            // disposed here.
                            targetKey.Dispose();
                        }
                    }
                }
                _previousValues = null;
            }
        }
    }
}
