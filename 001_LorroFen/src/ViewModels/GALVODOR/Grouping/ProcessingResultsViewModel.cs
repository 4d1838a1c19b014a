using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.GALVODOR.Grouping;

namespace LorroFen.ViewModels.GALVODOR.Grouping
{
    /// <summary>
    /// Отчёт об обработке элементов: строка на элемент и итог по состояниям.
    /// </summary>
    public sealed partial class ProcessingResultsViewModel
    {
        private readonly UIApplication _app;

        public ProcessingResultsViewModel(List<ElementProcessingResult> results, UIApplication app, string title)
        {
            _app = app;
            Title = title;
            Rows = results.Select(r => new ProcessingResultRow(r, StatusText(r.Status))).ToList();
            // Counts follow the order of the statuses, so the write outcomes come before the preview ones.
            Summary = string.Join(" · ", results.GroupBy(r => r.Status).OrderBy(g => g.Key)
                .Select(g => $"{StatusText(g.Key)}: {g.Count()}"));
        }

        public string Title { get; }

        public IReadOnlyList<ProcessingResultRow> Rows { get; }

        /// <summary>Итог: сколько элементов в каждом состоянии.</summary>
        public string Summary { get; }

        public static string StatusText(ProcessingStatus status) => status switch
        {
            ProcessingStatus.Success => "Записано",
            ProcessingStatus.ParameterNotFound => "Нет параметра",
            ProcessingStatus.ParameterLocked => "Параметр заблокирован",
            ProcessingStatus.ElementWithoutCategory => "Нет категории",
            ProcessingStatus.ElementOwned => "Занят другим пользователем",
            ProcessingStatus.Error => "Ошибка",
            ProcessingStatus.AlreadySet => "Уже заполнено",
            ProcessingStatus.PreviewFilled => "Будет записано",
            ProcessingStatus.PreviewEmpty => "Нет значения",
            _ => "Будет заблокировано",
        };

        /// <summary>Выделить элемент строки в модели и показать его на виде.</summary>
        [RelayCommand]
        private void ShowElement(ProcessingResultRow row)
        {
            UIDocument uidoc = _app?.ActiveUIDocument;
            // An element deleted since the run, or a row without one, leaves the selection as it is.
            if (uidoc == null || row?.Result.ElementId == null || uidoc.Document.GetElement(row.Result.ElementId) == null)
                return;

            uidoc.Selection.SetElementIds(new List<ElementId> { row.Result.ElementId });
            uidoc.ShowElements(row.Result.ElementId);
        }
    }

    /// <summary>Строка отчёта: результат по элементу и его состояние словами.</summary>
    public sealed record ProcessingResultRow(ElementProcessingResult Result, string Status);
}
