/*
 * Backs the worksets tab: it keeps an observable list of rows in step with the worksets read from
 * Revit and exposes commands that act on the rows the view passes in as the command parameter.
 * Commands that take a selection turn it into rows and stop with a status hint when it is empty.
 * Most then run a service call on Revit's side through the owner inside its busy wrapper, re-read
 * the worksets and report the result. The owner view model holds the shared state: document,
 * service, workset list, nodes, status text and the pending move plan. Moving content only hands
 * ids to the owner, while the other commands call the service directly.
 */
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.Worksets;
using LorroFen.Views.BIM;
using LorroFen.Views.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorroFen.Services.BIM;

namespace LorroFen.ViewModels.BIM.Worksets
{
    /// <summary>
    /// Вкладка «Рабочие наборы»: список наборов и операции над ними.
    /// </summary>
    public partial class WorksetSetsViewModel : ObservableObject
    {
        /// <summary>
        /// Title for every message dialog this tab shows.
        /// </summary>
        private const string CommandTitle = "Рабочие наборы";
        /// <summary>
        /// Parent view model. It supplies the document, service, workset list, nodes and status
        /// line, and runs the Revit-side work for every command.
        /// </summary>
        private readonly WorksetsViewModel _owner;

        public ObservableCollection<WorksetRowViewModel> Rows { get; } =
            new ObservableCollection<WorksetRowViewModel>();

        public WorksetSetsViewModel(WorksetsViewModel owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Удаление рабочих наборов требует Revit API, появившегося в 2022.
        /// </summary>
        public bool SupportsDelete => _owner.Service.SupportsDelete;

        /// <summary>
        /// Follows SupportsDelete: the text either says that deleted sets hand their elements to a
        /// chosen set or that deletion is unavailable.
        /// </summary>
        public string DeleteToolTip => SupportsDelete
            ? "Удалить наборы; их элементы переносятся в выбранный набор и не удаляются"
            : "Удаление рабочих наборов из надстройки доступно с Revit 2022";


        /// <summary>
        /// Синхронизирует строки с набором из Revit: строки по id, порядок — как в Revit,
        /// старые строки удаляются. Выделение сохраняется, потому что ObservableObject
        /// выделения не содержит, а строку мы переиспользуем.
        /// </summary>
        internal void Sync(IReadOnlyList<WorksetInfo> worksets,
                           System.Func<int, WorksetNodeViewModel> nodeFor)
        {
            // Built before any removal, so it still holds rows about to go. That is harmless:
            // their ids are gone from worksets and are never looked up. ToDictionary requires
            // every row Id to be unique.
            var byId = Rows.ToDictionary(r => r.Id);
            var actual = new HashSet<int>(worksets.Select(w => w.Id));

            // Walks backwards so that RemoveAt does not shift indices still waiting to be checked.
            for (int i = Rows.Count - 1; i >= 0; i--)
            {
                if (!actual.Contains(Rows[i].Id)) Rows.RemoveAt(i);
            }

            // After removal every remaining row is in worksets, and each step fixes position i.
            // Example: rows [1,2] and worksets [2,3,1]. Row 2 moves to 0, giving [2,1]. Row 3 is
            // inserted at 1, giving [2,3,1]. Row 1 is already at 2.
            for (int i = 0; i < worksets.Count; i++)
            {
                var ws = worksets[i];
                if (!byId.TryGetValue(ws.Id, out var row))
                {
                    row = new WorksetRowViewModel(ws.Id);
                    // Min keeps the insert index within the list when it is shorter than i.
                    Rows.Insert(System.Math.Min(i, Rows.Count), row);
                }
                else
                {
                    int current = Rows.IndexOf(row);
                    // A found row not yet placed sits at index i or later. Move shifts that same
                    // object forward rather than replacing it.
                    if (current != i && i < Rows.Count) Rows.Move(current, i);
                }
                // New and reused rows alike get the current data and node.
                row.Update(ws, nodeFor(ws.Id));
            }
        }

        private static List<WorksetRowViewModel> Selected(object parameter)
        {
            // Anything that is not enumerable, or holds no rows, yields an empty list rather than
            // null.
            return (parameter as System.Collections.IEnumerable)?
                .OfType<WorksetRowViewModel>().ToList() ?? new List<WorksetRowViewModel>();
        }

        private static List<int> Ids(IEnumerable<WorksetRowViewModel> rows)
        {
            return rows.Select(r => r.Id).ToList();
        }

        private bool NeedSelection(List<WorksetRowViewModel> rows)
        {
            // On an empty selection, sets a hint in the status line and tells the caller to stop.
            if (rows.Count > 0) return true;
            _owner.Status = "Выберите рабочий набор в таблице";
            return false;
        }

        // ---------------------------------------------------------------------
        // Операции
        // ---------------------------------------------------------------------

        [RelayCommand]
        private async Task Create()
        {
            // The current names feed both the suggested free name and the duplicate check run
            // inside the dialog.
            var names = _owner.Worksets.Select(w => w.Name).ToList();
            string? name = WorksetPromptDialog.AskName(
                _owner.Owner, "Новый рабочий набор", string.Empty,
                WorksetNameRules.Suggest("Новый рабочий набор", names),
                n => WorksetNameRules.Validate(n, names, null), "Создать");
            // Null means the dialog was cancelled.
            if (name == null) return;

            await _owner.RunBusyAsync(async () =>
            {
                // After the service call the workset list is re-read, and only then is the result
                // reported.
                var result = await _owner.OnRevitAsync(_ => _owner.Service.CreateWorkset(_owner.Document, name));
                await _owner.RefreshWorksetsAsync();
                Report(result);
            });
        }

        [RelayCommand]
        private async Task Rename(object? parameter)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;
            // Rejects multiple selection with a status message rather than renaming only the first
            // row.
            if (rows.Count > 1) { _owner.Status = "Переименовать можно только один набор за раз"; return; }
            var row = rows[0];

            var names = _owner.Worksets.Select(w => w.Name).ToList();
            // Validation receives the row's current name as its third argument, where Create
            // passes null.
            string? name = WorksetPromptDialog.AskName(
                _owner.Owner, "Переименовать набор «" + row.Name + "»", string.Empty,
                row.Name, n => WorksetNameRules.Validate(n, names, row.Name), "Переименовать");
            if (name == null) return;

            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(_ => _owner.Service.RenameWorkset(_owner.Document, row.Id, name));
                await _owner.RefreshWorksetsAsync();
                Report(result);
            });
        }

        [RelayCommand]
        private async Task SetActive(object? parameter)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;
            // With several rows selected, only the first is used.
            var row = rows[0];

            // Closed sets are refused here, before any call into Revit.
            if (!row.IsOpen)
            {
                _owner.Status = $"Набор «{row.Name}» закрыт — активным его сделать нельзя";
                return;
            }

            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(_ => _owner.Service.SetActiveWorkset(_owner.Document, row.Id));
                await _owner.RefreshWorksetsAsync();
                Report(result);
            });
        }

        /// <summary>
        /// Подготавливает перенос всего содержимого выбранных наборов в другой набор;
        /// модель изменяется позже, при применении.
        /// </summary>
        [RelayCommand]
        private void MoveContent(object? parameter)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;

            // Целевым набором запроса не может быть исходный.
            var sources = new HashSet<int>(Ids(rows));
            // Besides excluding sources, targets must be open and not owned by another user.
            var targets = _owner.Worksets
                .Where(w => !sources.Contains(w.Id) && w.IsOpen && !w.IsOwnedByOther)
                .ToList();

            // The returned index refers to the names list, which is built from targets in the same
            // order, so it indexes targets directly. Entry 0 is preselected.
            int? pick = WorksetPromptDialog.Pick(_owner.Owner,
                "Перенести всё содержимое " + Describe(rows),
                "Перенос подготавливается: модель изменится по кнопке «Применить», отменить можно кнопкой «Отменить последнее».",
                targets.Select(t => t.Name).ToList(), 0, "Подготовить перенос");
            if (pick == null) return;

            // Sets without a node are skipped. The others contribute the element ids their node
            // reports as movable.
            var elementIds = rows
                .Select(r => _owner.NodeFor(r.Id))
                .Where(n => n != null)
                .SelectMany(n => n!.MovableIds())
                .ToList();
            // Only hands the ids and target id to the owner; nothing is sent to Revit here.
            _owner.MoveToWorkset(elementIds, targets[pick.Value].Id);
        }

        [RelayCommand]
        private async Task Delete(object? parameter)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;

            // Checked after the selection test, so an empty selection still gets the status hint
            // first.
            if (!SupportsDelete)
            {
                MessageDialog.Info(CommandTitle,
                    "Удаление недоступно в этой версии Revit",
                    "Удаление рабочих наборов из надстройки появилось в Revit 2022. Удалите набор штатно: «Совместная работа» → «Рабочие наборы».");
                return;
            }

            // Candidates cover every workset, not only the selected ones. Each count comes from
            // the set's node, or 0 when it has none.
            var candidates = _owner.Worksets
                .Select(w => new WorksetDeleteCandidate(
                    w.Id, w.Name, _owner.NodeFor(w.Id)?.Count ?? 0,
                    w.IsOpen, w.IsOwnedByOther, w.IsActive))
                .ToList();
            var toDelete = Ids(rows);
            // Uses each row's own Count, whereas the candidates use the node count.
            var withItems = rows.Where(r => r.Count > 0).ToList();

            // Без переносимого содержимого целевой набор не нужен.
            int? pick = null;
            int? target;
            if (withItems.Count > 0)
            {
                var targetsAll = WorksetDeleteRules.Targets(candidates, toDelete);
                // Preselects the active set when it is among the targets. Otherwise FindIndex
                // returns -1, which Max turns into 0.
                int activeIndex = targetsAll.ToList().FindIndex(t => t.IsActive);
                pick = WorksetPromptDialog.Pick(_owner.Owner,
                    "Удалить " + Describe(rows),
                    "В удаляемых наборах элементов: " + withItems.Sum(r => r.Count)
                        .ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                        + ". Они не удаляются, а переносятся в выбранный набор.",
                    targetsAll.Select(t => t.Name).ToList(),
                    System.Math.Max(0, activeIndex), "Удалить");
                if (pick == null) return;
                target = targetsAll[pick.Value].Id;
            }
            else
            {
                // With nothing to move, the active set serves as the target. It is null when no
                // set is active.
                target = _owner.Worksets.FirstOrDefault(w => w.IsActive)?.Id;
            }

            // The target is passed to the check only when items must move. An empty message means
            // deletion may go ahead.
            string why = WorksetDeleteRules.Check(candidates, toDelete,
                withItems.Count > 0 ? target : (int?)null);
            if (why.Length > 0)
            {
                MessageDialog.Warning(CommandTitle, "Удалить нельзя", why);
                return;
            }
            // Reached with a null target only when nothing needed moving and no set is active,
            // since a picked target is always set.
            if (target == null) { MessageDialog.Warning(CommandTitle, "Удалить нельзя", "Не найден активный набор."); return; }

            string question = withItems.Count == 0
                ? "Удалить " + Describe(rows) + "?"
                : "Удалить " + Describe(rows) + " и перенести элементы?";
            // A pending move plan is mentioned because the reload after deletion discards it.
            // Otherwise the text points to undo in Revit.
            string changes = _owner.HasPlan
                ? "Подготовленные переносы (" + _owner.PlanCount + ") будут потеряны: после удаления модель перечитывается."
                : "Удаление можно отменить в Revit (Ctrl+Z), пока модель не синхронизирована.";
            // defaultNo makes cancelling the default answer.
            if (!MessageDialog.Ask(CommandTitle, question, changes, "Удалить", "Отмена", defaultNo: true)) return;

            // Copied to a plain int before the lambda, so the closure holds a value that cannot be
            // null.
            int targetId = target.Value;
            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(_ => _owner.Service.DeleteWorksets(_owner.Document, toDelete, targetId));
                // Does a full reload here, unlike the refresh the other commands use.
                await _owner.ReloadAsync();
                Report(result);
            });
        }

        /// <summary>
        /// Показ и скрытие выбранных наборов в активном виде.
        /// </summary>
        [RelayCommand]
        private Task ShowInView(object? parameter)
        {
            return SetViewVisibility(parameter, WorksetViewVisibility.Visible);
        }

        [RelayCommand]
        private Task HideInView(object? parameter)
        {
            return SetViewVisibility(parameter, WorksetViewVisibility.Hidden);
        }

        [RelayCommand]
        private Task ViewAsDefault(object? parameter)
        {
            return SetViewVisibility(parameter, WorksetViewVisibility.UseGlobal);
        }

        /// <summary>
        /// Shared by the three view commands. The ids are taken before entering the busy wrapper.
        /// The call passes activeViewRequired because the active view is handed to the service.
        /// </summary>
        private async Task SetViewVisibility(object? parameter,
            WorksetViewVisibility visibility)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;

            var ids = Ids(rows);
            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(
                    app => _owner.Service.SetViewVisibility(_owner.Document,
                        app.ActiveUIDocument.ActiveView, ids, visibility), activeViewRequired: true);
                await _owner.RefreshWorksetsAsync();
                Report(result);
            });
        }

        /// <summary>
        /// Показ и скрытие выбранных наборов по умолчанию.
        /// </summary>
        [RelayCommand]
        private Task DefaultVisible(object? parameter)
        {
            return SetDefaultVisibility(parameter, true);
        }

        [RelayCommand]
        private Task DefaultHidden(object? parameter)
        {
            return SetDefaultVisibility(parameter, false);
        }

        /// <summary>
        /// Shared by the two default-visibility commands. It changes only the document, so no
        /// active view is requested.
        /// </summary>
        private async Task SetDefaultVisibility(object? parameter, bool visible)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;

            var ids = Ids(rows);
            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(
                    _ => _owner.Service.SetDefaultVisibility(_owner.Document, ids, visible));
                await _owner.RefreshWorksetsAsync();
                Report(result);
            });
        }

        /// <summary>
        /// Выбирает элементы выбранных наборов в Revit.
        /// </summary>
        [RelayCommand]
        private async Task SelectElements(object? parameter)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;
            var ids = Ids(rows);

            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(app =>
                {
                    // Collects the elements with no view (null), unlike Isolate, which passes the
                    // active view.
                    var ids2 = _owner.Service.CollectElementIds(_owner.Document, ids, null);
                    return _owner.Service.SelectElements(app.ActiveUIDocument, ids2);
                }, activeViewRequired: true);
                // The workset list is not re-read after selecting, since selection changes no
                // workset data.
                Report(result, showDetails: true);
            });
        }

        /// <summary>
        /// Временно изолирует элементы выбранных наборов в активном виде.
        /// </summary>
        [RelayCommand]
        private async Task Isolate(object? parameter)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;
            var ids = Ids(rows);

            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(app =>
                {
                    var document = app.ActiveUIDocument;
                    // Collecting against the active view limits the ids to those the isolation
                    // call can act on in that view.
                    var ids2 = _owner.Service.CollectElementIds(
                        _owner.Document, ids, document.ActiveView);
                    return _owner.Service.IsolateInActiveView(document, ids2);
                }, activeViewRequired: true);
                Report(result, showDetails: true);
            });
        }

        /// <summary>
        /// Needs no selection and acts on the active view of the active document.
        /// </summary>
        [RelayCommand]
        private async Task ResetIsolation()
        {
            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(
                    app => _owner.Service.ResetTemporaryIsolation(app.ActiveUIDocument), activeViewRequired: true);
                Report(result, showDetails: true);
            });
        }

        /// <summary>
        /// Закрепляет или открепляет элементы выбранных наборов.
        /// </summary>
        [RelayCommand]
        private Task Pin(object? parameter)
        {
            return SetPinned(parameter, true);
        }

        [RelayCommand]
        private Task Unpin(object? parameter)
        {
            return SetPinned(parameter, false);
        }

        private async Task SetPinned(object? parameter, bool pinned)
        {
            var rows = Selected(parameter);
            if (!NeedSelection(rows)) return;
            var ids = Ids(rows);

            await _owner.RunBusyAsync(async () =>
            {
                var result = await _owner.OnRevitAsync(_ =>
                {
                    // Collects from the whole document, as SelectElements does, before pinning or
                    // unpinning.
                    var ids2 = _owner.Service.CollectElementIds(_owner.Document, ids, null);
                    return _owner.Service.SetPinned(_owner.Document, ids2, pinned);
                });
                // No info dialog with details after pinning, but a total failure still raises the
                // warning in Report.
                Report(result, showDetails: false);
            });
        }

        // ---------------------------------------------------------------------
        // Сообщения
        // ---------------------------------------------------------------------

        private static string Describe(IReadOnlyList<WorksetRowViewModel> rows)
        {
            // One row gives the set's quoted name. Several rows give only their count, e.g. 3 rows
            // give the count 3 in parentheses.
            return rows.Count == 1 ? "набор «" + rows[0].Name + "»" : "наборы (" + rows.Count + ")";
        }

        /// <summary>
        /// The status line always receives the message. A warning appears only when the operation
        /// failed and changed nothing. A failure with Changed 3 and non-empty details instead falls
        /// through to the info dialog when showDetails is true. A success with empty details shows
        /// no dialog at all.
        /// </summary>
        private void Report(WorksetOperationResult result, bool showDetails = true)
        {
            _owner.Status = result.Message;
            if (!result.Success && result.Changed == 0)
            {
                MessageDialog.Warning(CommandTitle, result.Message, result.Details);
            }
            else if (showDetails && result.Details.Length > 0)
            {
                MessageDialog.Info(CommandTitle, result.Message, result.Details);
            }
        }
    }
}
