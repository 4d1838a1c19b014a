/*
 * Presents an AutoDimensionReport in the results window. Read-only properties turn the report's
 * lists and counters into a headline, counts, visibility flags and message lines, and re-read the
 * report each time they are bound, since nothing is cached. Five generated commands pass one of
 * the report's element-id lists to Show, which selects those elements and brings them into view in
 * whichever document is active at that moment.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Services.MEP.AutoDimension;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.MEP.AutoDimension
{
    /// <summary>ViewModel окна итогов авторасстановки размеров.</summary>
    public sealed partial class AutoDimensionReportViewModel
    {
        /// <summary>
        /// Used only to reach the active UI document when a command runs.
        /// </summary>
        private readonly UIApplication _app;
        private readonly AutoDimensionReport _report;

        public AutoDimensionReportViewModel(UIApplication app, AutoDimensionReport report)
        {
            _app = app;
            _report = report;
        }

        /// <summary>Главная строка: что вышло сделано.</summary>
        public string Headline =>
            _report.Created.Count == 0
                ? "Размеры не поставлены"
                : $"Поставлено размеров: {_report.Created.Count} на участках: {_report.RunsDimensioned}";

        public string ViewName => _report.ViewName;

        // ---- Счётчики ------------------------------------------------------
        public int Created => _report.Created.Count;

        /// <summary>Участки и стояки, для которых не нашлось опоры для размера.</summary>
        public int NoReference => _report.RunsNoReference + _report.RisersNoReference;

        public int Risers => _report.RisersDimensioned;

        public int RisersPositioned => _report.RisersPositioned;

        public int OnGrid => _report.RunsOnGrid;

        public int Failed => _report.Failed.Count;

        public int Already => _report.RunsAlready;

        public int Short => _report.RunsShort;

        public int Dense => _report.RunsDense;

        public int Excluded => _report.RunsExcluded;

        public bool HasExcluded => Excluded > 0;

        /// <summary>Строка про разнесение подписей: сдвинуты; не нашлось места.</summary>
        public string TextsLine =>
            (_report.TextsMoved == 0 && _report.TextsOverlapping == 0
                ? ""
                : $"Текстов сдвинуто: {_report.TextsMoved}."
                  + (_report.TextsOverlapping > 0
                      ? $" Не нашлось свободного места для {_report.TextsOverlapping}, проверьте их на виде."
                      : ""))
            + (_report.ModPlusDimBias
                ? " Включено автосмещение размеров ModPlus: если тексты встали не так, выключите его и расставьте заново."
                : "");

        /// <summary>
        /// TextsLine is empty only when no texts were moved, none overlap and ModPlusDimBias is
        /// off; with only ModPlusDimBias set, the line begins with a space.
        /// </summary>
        public bool HasTextsLine => TextsLine.Length > 0;

        public bool HasFailed => Failed > 0;

        /// <summary>
        /// Takes at most the first three Revit messages, so five errors show three joined by "; ".
        /// HasFailed counts Failed elements, while this line reads Errors, so the two can disagree.
        /// </summary>
        public string FailedText =>
            _report.Errors.Count == 0
                ? ""
                : "Revit: " + string.Join("; ", _report.Errors.Take(3));

        // ---- Снимок предыдущих подписей ------------------------------------
        /// <summary>Сохранён ли снимок подписей до вмешательства.</summary>
        public bool HasSnapshot => !string.IsNullOrEmpty(_report.SnapshotPath);

        /// <summary>
        /// A null path becomes an empty string, so bindings always receive a string.
        /// </summary>
        public string SnapshotPath => _report.SnapshotPath ?? "";

        // ---- Показ --------------------------------------------------------
        [RelayCommand]
        private void ShowCreated() => Show(_report.Created);

        [RelayCommand]
        private void ShowNoReference() => Show(_report.NoReference);

        [RelayCommand]
        private void ShowRisers() => Show(_report.Risers);

        [RelayCommand]
        private void ShowFailed() => Show(_report.Failed);

        [RelayCommand]
        private void ShowDense() => Show(_report.Dense);

        /// <summary>Выделить элементы в модели и показать их на виде.</summary>
        private void Show(List<ElementId> ids)
        {
            UIDocument? uidoc = _app.ActiveUIDocument;
            // With no active document the command does nothing.
            if (uidoc is null)
            {
                return;
            }

            // Keeps only ids that still resolve in the active document. For example, four ids with
            // one element deleted since the run leave three to select.
            List<ElementId> live = ids.Where(id => uidoc.Document.GetElement(id) is not null).ToList();
            if (live.Count == 0)
            {
                // When nothing remains, the current selection is left as it was rather than
                // cleared.
                return;
            }

            // Replaces the selection before showing, so the view shows exactly the selected set.
            uidoc.Selection.SetElementIds(live);
            uidoc.ShowElements(live);
        }
    }
}
