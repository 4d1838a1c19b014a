/*
 * Runs a sheet export from the callback Revit makes when the external event is raised. Before
 * raising it, the caller sets Document, Items, Settings and, optionally, Progress and the two
 * callbacks. Execute passes these to the injected export service and reports the result through
 * OnCompleted or the exception through OnError. If Document, Items or Settings is null, nothing
 * runs and neither callback fires.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Models.Common.ExportSheets;

namespace LorroFen.Services.Common.ExportSheets
{
    /// <summary>
    /// Выполняет Revit-операции экспорта листов в контексте Revit API.
    /// </summary>
    public sealed class ExportSheetsEventHandler : IExternalEventHandler
    {
        private readonly IExportSheetsService _exportService;

        public ExportSheetsEventHandler(IExportSheetsService exportService)
        {
            _exportService = exportService;
        }

        public Document Document { get; set; }

        public IReadOnlyList<SheetExportItem> Items { get; set; }

        public ExportSettings Settings { get; set; }

        public IProgress<ExportProgress> Progress { get; set; }

        public Action<ExportResult> OnCompleted { get; set; }

        public Action<Exception> OnError { get; set; }

        public void Execute(UIApplication app)
        {
            if (Document == null || Items == null || Settings == null)
            {
                return;
            }

            try
            {
                var result = _exportService.Export(Document, Items, Settings, Progress);
                OnCompleted?.Invoke(result);
            }
            catch (Exception ex)
            {
                // Export exceptions go to OnError instead of reaching Revit; if OnError is unset,
                // they are dropped.
                OnError?.Invoke(ex);
            }
        }

        public string GetName()
        {
            return "LorroFen — экспорт листов";
        }
    }
}
