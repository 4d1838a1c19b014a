/*
 * Declares the sheet export service: reading sheets, a sheet tree, parameter names, sheet sets and
 * DWG setups from a document, previewing file names from a template, planning and running exports,
 * and finding PDF printers and their paper formats. Settings travel through a separate settings
 * store.
 */
#region Namespaces
using Autodesk.Revit.DB;
using LorroFen.Models.Common.ExportSheets;
using System;
using System.Collections.Generic;
#endregion

namespace LorroFen.Services.Common.ExportSheets
{
    public interface IExportSheetsService
    {
        List<SheetExportItem> GetSheets(Document document);

        List<SheetTreeNode> GetSheetTree(Document document);

        /// <summary>
        /// Sets the file name preview on every given item for the template, optionally removing
        /// invisible Unicode characters.
        /// </summary>
        void UpdateFileNamePreviews(IReadOnlyList<SheetExportItem> items, string template, bool removeInvisibleUnicode);

        string PreviewFileName(SheetExportItem item, string template, bool removeInvisibleUnicode);

        List<string> GetSheetParameterNames(Document document);

        List<string> GetProjectParameterNames(Document document);

        List<string> GetTitleBlockParameterNames(Document document);

        List<SheetSelectionSet> GetSheetSets(Document document);

        void SaveOwnSheetSets(Document document, IReadOnlyList<SheetSelectionSet> sets);

        List<string> GetDwgExportSetupNames(Document document);

        List<PlannedExportFile> GetPlannedFiles(Document document, IReadOnlyList<SheetExportItem> items, ExportSettings settings);

        /// <summary>
        /// The progress reporter is optional and defaults to null.
        /// </summary>
        ExportResult Export(Document document, IReadOnlyList<SheetExportItem> items, ExportSettings settings, IProgress<ExportProgress> progress = null);

        List<string> GetInstalledPdfPrinters();

        void ResolveFormats(IReadOnlyList<SheetExportItem> items, string printerName);

        /// <summary>
        /// Returns a count and passes the error messages out through errors.
        /// </summary>
        int AddMissingFormats(IReadOnlyList<SheetExportItem> items, string printerName, out List<string> errors);

        ExportSettingsStore LoadSettingsStore();

        void SaveSettingsStore(ExportSettingsStore store);
    }
}
