/*
 * Switches PDF24 to silent auto-save into a chosen folder by writing values under the current
 * user's PDF24 PDF registry key, and later puts the user's values back. Configure first records
 * the current value of every name it will write, then writes the new ones. Restore replays that
 * record, deleting values that did not exist before and rewriting the others. Restore does nothing
 * unless Configure ran first, so the two are called as a pair around a print batch.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace LorroFen.Services.Common.ExportSheets.PdfPrinters
{
    /// <summary>
    /// Configures PDF24's auto-save through registry under
    /// `HKEY_CURRENT_USER\SOFTWARE\PDF24\Services\PDF`. PDF24 reads those keys again at
    /// each job, so a single configuration per tab batch is enough; previous values are
    /// remembered and restored after the batch so this stays transparent to the user.
    /// </summary>
    public sealed class Pdf24PdfPrinterConfigurator : IPdfPrinterConfigurator
    {
        private const string KeyPath = @"SOFTWARE\PDF24\Services\PDF";

        /// <summary>
        /// Maps each value name to what it held before Configure, with null meaning the value did
        /// not exist; the field itself is null when there is nothing to restore.
        /// </summary>
        private Dictionary<string, object> _previousValues;

        public void Configure(string outputDirectory, string fileNameWithoutExtension)
        {
            // CreateSubKey opens the key or creates it, so the first run on a machine without the
            // key still succeeds.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true))
            {
                if (key == null)
                {
                    throw new IOException("Не удалось открыть ключ реестра HKCU\\SOFTWARE\\PDF24\\Services\\PDF.");
                }

                // Each entry carries its registry kind, so the numeric flags are stored as DWORD
                // and the texts as strings.
                var desired = new Dictionary<string, (object value, RegistryValueKind kind)>
                {
                    ["Handler"] = ("autoSave", RegistryValueKind.String),
                    ["AutoSaveDir"] = (outputDirectory, RegistryValueKind.String),
                    ["AutoSaveFilename"] = ("$fileName", RegistryValueKind.String),
                    ["AutoSaveOpenDir"] = (0, RegistryValueKind.DWord),
                    ["AutoSaveOverwriteFile"] = (1, RegistryValueKind.DWord),
                    ["AutoSaveShowProgress"] = (0, RegistryValueKind.DWord),
                    ["LoadInCreatorIfOpen"] = (0, RegistryValueKind.DWord)
                };

                // The snapshot is taken before any write, so Restore gets the user's own values
                // rather than these.
                _previousValues = new Dictionary<string, object>();
                foreach (var name in desired.Keys)
                {
                    _previousValues[name] = key.GetValue(name);
                }

                foreach (var kv in desired)
                {
                    key.SetValue(kv.Key, kv.Value.value, kv.Value.kind);
                }
            }
        }

        public void Restore()
        {
            // Restore without a prior Configure, or a second Restore, returns here.
            if (_previousValues == null)
            {
                return;
            }

            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true))
            {
                if (key == null)
                {
                    return;
                }

                foreach (var pair in _previousValues)
                {
                    if (pair.Value == null)
                    {
                        // throwOnMissingValue is false, so a value removed in the meantime is not
                        // an error.
                        key.DeleteValue(pair.Key, throwOnMissingValue: false);
                    }
                    else
                    {
                        // The kind is taken from the runtime type, so an int read from a DWORD is
                        // written back as a DWORD and a string as a string.
                        key.SetValue(pair.Key, pair.Value);
                    }
                }

                _previousValues = null;
            }
        }
    }
}
