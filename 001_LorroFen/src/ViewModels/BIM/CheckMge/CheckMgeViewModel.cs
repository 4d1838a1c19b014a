/*
 * Checks the elements of the active view in two ways: their codes against the loaded classifier,
 * and whether they fill the parameters of the chosen discipline. It then writes corrections back.
 * The classifier and the discipline list are read once, in the constructor. Each command hands a
 * lambda to Run, which awaits the shared queue; the lambda refills IdResults or ParamResults
 * through Replace and reports counts in Status. The apply commands send whatever the result
 * collections hold at that moment, so they work on the rows of the last check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.BIM.CheckMge;
using LorroFen.Services.BIM.CheckMge;
using LorroFen.Services.Common;

namespace LorroFen.ViewModels.BIM.CheckMge
{
    /// <summary>
    /// Проверка МГЭ активного вида: коды по классификатору и параметры выбранного раздела, запись исправлений.
    /// Окно немодальное, поэтому всё, что читает и пишет модель, идёт через очередь в контексте Revit API;
    /// очередь создаётся здесь, в Execute команды.
    /// </summary>
    public sealed partial class CheckMgeViewModel : ObservableObject
    {
        readonly IMgeCheckService _check;
        readonly RevitTaskQueue _queue = RevitTaskQueue.Create("CheckMge");
        readonly List<MgeClassifierEntry> _classifier;

        public CheckMgeViewModel(UIApplication uiApp, IMgeClassifierService classifier, IMgeCheckService check)
        {
            _check = check;
            _classifier = classifier.LoadClassifier();
            Disciplines = classifier.LoadDisciplineParams();
            // FirstOrDefault leaves the selection null when the service returns no disciplines,
            // and CheckParameters then does nothing.
            _selectedDiscipline = Disciplines.FirstOrDefault();
        }

        public List<DisciplineParameters> Disciplines { get; }

        [ObservableProperty]
        private DisciplineParameters _selectedDiscipline;

        public ObservableCollection<MgeCheckResult> IdResults { get; } = new ObservableCollection<MgeCheckResult>();
        public ObservableCollection<ParamCheckResult> ParamResults { get; } = new ObservableCollection<ParamCheckResult>();

        /// <summary>Имена параметров раздела — заголовки ячеек таблицы параметров.</summary>
        public List<string> ParameterNames => SelectedDiscipline?.Parameters ?? new List<string>();

        [ObservableProperty]
        private string _status = "";

        partial void OnSelectedDisciplineChanged(DisciplineParameters value)
        {
            // Old parameter results belong to the previous discipline's columns, so they are
            // dropped. ParameterNames is computed from SelectedDiscipline and has no change notice
            // of its own, so it is announced here.
            ParamResults.Clear();
            OnPropertyChanged(nameof(ParameterNames));
        }

        [RelayCommand]
        private Task CheckIds() => Run(app =>
        {
            List<MgeCheckResult> results = _check.CheckIds(app.ActiveUIDocument.Document, app.ActiveUIDocument.ActiveView, _classifier);
            Replace(IdResults, results);
            Status = $"Элементов: {results.Count}, с неверным кодом: {results.Count(r => r.HasError)}";
        });

        [RelayCommand]
        private Task ApplyMgeCodes() => Run(app =>
        {
            // ToList hands the service a copy of the rows of the last id check. The returned count
            // is what gets reported.
            int n = _check.ApplyMgeCodes(app.ActiveUIDocument.Document, IdResults.ToList());
            Status = $"Записано кодов: {n}";
        });

        [RelayCommand]
        private Task CheckParameters() => Run(app =>
        {
            if (SelectedDiscipline == null) return;
            List<ParamCheckResult> results = _check.CheckParameters(app.ActiveUIDocument.Document, app.ActiveUIDocument.ActiveView, SelectedDiscipline);
            Replace(ParamResults, results);
            Status = $"Элементов: {results.Count}, с пустыми или без параметров: {results.Count(r => r.HasError)}";
        });

        [RelayCommand]
        private Task ApplyParameterChanges() => Run(app =>
        {
            int n = _check.ApplyParameterChanges(app.ActiveUIDocument.Document, ParamResults.ToList());
            Status = $"Изменено элементов: {n}";
        });

        /// <summary>
        /// Every command goes through here. An exception from the queued work is caught and its
        /// message becomes Status, so a failed check or write shows up in the window.
        /// </summary>
        async Task Run(Action<UIApplication> work)
        {
            try
            {
                await _queue.RunAsync(work);
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
        }

        static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            // The collection is cleared and refilled in place because IdResults and ParamResults
            // are get-only, so bindings keep pointing at the same instance.
            target.Clear();
            foreach (T item in items) target.Add(item);
        }
    }
}
