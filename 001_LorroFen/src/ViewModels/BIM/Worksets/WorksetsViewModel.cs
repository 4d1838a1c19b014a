/*
 * Keeps one document's worksets and element snapshots in memory and lets moves between worksets be
 * staged in a WorksetMovePlan before any change reaches the model. Rebuild is the one place that
 * derives the tree, the Sets rows, the audit findings and the plan flags, all from _elements seen
 * through _plan.EffectiveWorkset. Model reads and writes go through OnRevitAsync on the window's
 * queue and are wrapped in RunBusyAsync, which lets one action run at a time and turns failures
 * into status text or dialogs. ReloadAsync rereads elements and starts a fresh plan, while
 * RefreshWorksetsAsync rereads only the worksets. The rules tab builds a WorksetTemplate from the
 * on-screen entries for the rule engine or the template store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.LinkUpdater;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.Worksets;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using LorroFen.Views.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LorroFen.ViewModels.BIM.Worksets
{
    /// <summary>
    /// Окно «Рабочие наборы» одного документа: вкладки «Элементы» (содержимое наборов, перенос по
    /// плану с отменой, проверка), «Наборы» (<see cref="WorksetSetsViewModel"/>) и «Правила»
    /// (шаблон наборов, наборы для связей, распределение по правилам).
    ///
    /// Окно немодальное: всё, что читает или меняет модель, идёт через <see cref="RevitTaskQueue"/>.
    /// Конструктор вызывается из команды, то есть в контексте Revit API, и читает модель сразу.
    /// </summary>
    public partial class WorksetsViewModel : ObservableObject
    {
        private const string CommandTitle = "Рабочие наборы";
        /// <summary>
        /// Shared by the open and save template dialogs.
        /// </summary>
        private const string TemplateFilter = "Шаблон рабочих наборов (*.json)|*.json";

        private readonly ILogger _log = Log.For<WorksetsViewModel>();
        private readonly UIApplication _uiApp;
        private readonly RevitTaskQueue _queue;
        private readonly IWorksetTemplateStore _store;

        /// <summary>
        /// Element snapshots as last read from the model; only Load and ReloadAsync replace them.
        /// </summary>
        private List<WorksetElementSnapshot> _elements = new List<WorksetElementSnapshot>();
        /// <summary>
        /// The plan is built over the current _elements and is recreated each time they are reread,
        /// so it stays tied to the elements it moves; it starts empty.
        /// </summary>
        private WorksetMovePlan _plan = new WorksetMovePlan(Array.Empty<WorksetElementSnapshot>());

        public WorksetsViewModel(UIApplication uiApp, Document document, IWorksetsService service,
            RevitTaskQueue queue, IWorksetTemplateStore store)
        {
            _uiApp = uiApp;
            Document = document;
            Service = service;
            _queue = queue;
            _store = store;
            // Sets gets this view model so its rows can be synced from Rebuild.
            Sets = new WorksetSetsViewModel(this);
            ConditionOptions = ParameterFilter.All.Select(c => new ConditionOption(c)).ToList();
            TemplateEntries = new ObservableCollection<WorksetTemplateEntry>();

            // Первое чтение — синхронно, мы уже в контексте Revit API.
            Load(service.GetUserWorksets(document, uiApp.ActiveUIDocument?.ActiveView));
            // The status reports the counts from this first read.
            Status = $"Наборов: {Worksets.Count}, элементов: {_elements.Count}";
        }

        public IWorksetsService Service { get; }

        public Document Document { get; }

        /// <summary>Окно-владелец для диалогов.</summary>
        public Window? Owner { get; set; }

        public WorksetSetsViewModel Sets { get; }

        public IReadOnlyList<WorksetInfo> Worksets { get; private set; } = new List<WorksetInfo>();

        public ObservableCollection<WorksetNodeViewModel> Nodes { get; } = new ObservableCollection<WorksetNodeViewModel>();

        public ObservableCollection<AuditFinding> Findings { get; } = new ObservableCollection<AuditFinding>();

        [ObservableProperty] private string _status = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        private bool _isBusy;

        public bool IsNotBusy => !IsBusy;

        /// <summary>Выбранное в дереве: набор, группа или элемент.</summary>
        [ObservableProperty] private object? _selectedContent;

        /// <summary>Набор, в который переносится выбранное.</summary>
        [ObservableProperty] private WorksetInfo? _moveTarget;

        /// <summary>
        /// Only open worksets that no other user owns are offered as targets.
        /// </summary>
        public IReadOnlyList<WorksetInfo> MoveTargets => Worksets.Where(w => w.IsOpen && !w.IsOwnedByOther).ToList();

        /// <summary>
        /// Recomputed from the plan on each read; Rebuild raises the change notification for it.
        /// </summary>
        public bool HasPlan => !_plan.IsEmpty;

        public int PlanCount => _plan.Count;

        /// <summary>
        /// Compared by reference; null never matches.
        /// </summary>
        public bool IsFor(Document document) => document != null && ReferenceEquals(document, Document);

        /// <summary>
        /// Linear search by id; returns null when the workset has no node. Passed to Sets.Sync so
        /// rows take their counts from the freshly built nodes.
        /// </summary>
        public WorksetNodeViewModel? NodeFor(int worksetId) => Nodes.FirstOrDefault(n => n.Id == worksetId);

        // ---------------------------------------------------------------- Revit

        /// <summary>Работа в контексте Revit API через очередь окна.</summary>
        public Task<T> OnRevitAsync<T>(Func<UIApplication, T> work, bool activeViewRequired = false)
        {
            // The active-view check runs inside the queued work, so it tests the state when Revit
            // executes the call, not when it was queued. Its WorksetsUserException reaches
            // RunBusyAsync as status text.
            return _queue.RunAsync(app =>
            {
                if (activeViewRequired
                    && (app.ActiveUIDocument == null || !IsFor(app.ActiveUIDocument.Document) || app.ActiveUIDocument.ActiveView == null))
                {
                    throw new WorksetsUserException("Перейдите в проект «" + Document.Title + "» и откройте в нём вид");
                }
                return work(app);
            });
        }

        /// <summary>
        /// Выполняет действие окна: пока оно идёт, окно занято; ошибку, которую пользователь может
        /// исправить, показывает в строке состояния.
        /// </summary>
        public async Task RunBusyAsync(Func<Task> action)
        {
            // An action requested while another runs is dropped, and its returned task completes
            // at once.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                await action();
            }
            catch (WorksetsUserException ex)
            {
                // User-correctable errors only go to the status line, without a dialog or log
                // entry.
                Status = ex.Message;
            }
            catch (OperationCanceledException)
            {
                // Окно закрыто до выполнения операции.
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged, shown in the status and shown in a dialog.
                _log.LogError(ex, "Сбой в окне «{Title}»", CommandTitle);
                Status = "Ошибка: " + ex.Message;
                Tell(MessageKind.Error, "Не удалось выполнить действие", ex.Message);
            }
            finally
            {
                // The busy flag is released on every outcome, including cancellation.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Сообщение окна. Диалоги вызываются только отсюда: метод компилируется лишь при вызове,
        /// и остальной код модели представления работает без WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Tell(MessageKind kind, string instruction, string message)
        {
            // Any kind other than Error or Warning is shown as information.
            if (kind == MessageKind.Error) MessageDialog.Error(CommandTitle, instruction, message);
            else if (kind == MessageKind.Warning) MessageDialog.Warning(CommandTitle, instruction, message);
            else MessageDialog.Info(CommandTitle, instruction, message);
        }

        /// <summary>Перечитывает наборы (имена, владельцев, видимость); содержимое и план остаются.</summary>
        public async Task RefreshWorksetsAsync()
        {
            // Only the worksets are reread; _elements and _plan stay, and Rebuild regroups the
            // existing snapshots under the new list.
            var worksets = await OnRevitAsync(app => Service.GetUserWorksets(Document, ActiveViewOf(app)));
            Worksets = worksets;
            Rebuild();
        }

        /// <summary>Перечитывает наборы и их содержимое; подготовленный план сбрасывается.</summary>
        public async Task ReloadAsync()
        {
            // Worksets and their elements are read in one queued call, so the element list matches
            // the worksets it was read for.
            var worksets = await OnRevitAsync(app =>
            {
                var list = Service.GetUserWorksets(Document, ActiveViewOf(app));
                return (list, Service.GetElements(Document, list));
            });
            Worksets = worksets.list;
            // Item2 is the element list from the tuple.
            _elements = worksets.Item2;
            // A fresh plan drops every prepared move.
            _plan = new WorksetMovePlan(_elements);
            Rebuild();
        }

        /// <summary>
        /// Returns null when the active document is a different one, so visibility is not read from
        /// another project's view.
        /// </summary>
        private View? ActiveViewOf(UIApplication app) =>
            app.ActiveUIDocument != null && IsFor(app.ActiveUIDocument.Document) ? app.ActiveUIDocument.ActiveView : null;

        /// <summary>
        /// Runs synchronously in the API context and does what ReloadAsync does without the queue.
        /// </summary>
        private void Load(List<WorksetInfo> worksets)
        {
            Worksets = worksets;
            _elements = Service.GetElements(Document, worksets);
            _plan = new WorksetMovePlan(_elements);
            Rebuild();
        }

        // ---------------------------------------------------------------- события Revit

        public void OnViewActivated()
        {
            // Видимость наборов зависит от вида.
            _ = RunBusyAsync(RefreshWorksetsAsync);
        }

        /// <summary>
        /// Changes in other documents are ignored.
        /// </summary>
        public void OnDocumentChanged(Document document, ICollection<string> transactionNames, bool committed)
        {
            // A committed change made only by transactions with the service's prefix is skipped,
            // because the window has already reloaded after them. An empty name list falls through
            // to the checks below.
            if (!IsFor(document)) return;
            // Свои транзакции окно уже учло.
            if (committed && transactionNames.Count > 0
                && transactionNames.All(n => n.StartsWith(WorksetsService.TransactionPrefix, StringComparison.Ordinal)))
                return;

            // Reloading would discard the prepared plan, so while one exists the window only
            // reports the change.
            if (HasPlan)
            {
                Status = "Модель изменилась. Примените или отмените подготовленные переносы и обновите окно";
                return;
            }
            _ = RunBusyAsync(ReloadAsync);
        }

        // ---------------------------------------------------------------- план переносов

        /// <summary>Добавляет перенос элементов в план; модель меняется по «Применить».</summary>
        public void MoveToWorkset(IEnumerable<long> elementIds, int targetId)
        {
            // The plan reports how many elements it took; the target name falls back to «?» when
            // the id is not in Worksets.
            int moved = _plan.Move(elementIds, targetId);
            string target = Worksets.FirstOrDefault(w => w.Id == targetId)?.Name ?? "?";
            Status = moved > 0
                ? $"Подготовлен перенос в «{target}»: {moved}. Всего в плане: {_plan.Count}"
                : $"Нечего переносить в «{target}»";
            Rebuild();
        }

        [RelayCommand]
        private void MoveSelected()
        {
            // Without a target nothing is staged.
            if (MoveTarget == null) { Status = "Выберите набор, в который переносить"; return; }
            // A workset node or a group contributes only elements with CanMove; a single element
            // is passed without that filter.
            IEnumerable<long> ids = SelectedContent switch
            {
                WorksetNodeViewModel node => node.MovableIds(),
                WorksetContentGroup group => group.Elements.Where(e => e.CanMove).Select(e => e.Id),
                WorksetElementSnapshot element => new[] { element.Id },
                _ => null
            };
            if (ids == null) { Status = "Выберите в дереве набор, группу или элемент"; return; }
            // ToList runs the lazy selection once, before the plan changes.
            MoveToWorkset(ids.ToList(), MoveTarget.Id);
        }

        [RelayCommand]
        private void UndoLast()
        {
            // The plan reports how many element moves the undo reverted; 0 gives «Отменять
            // нечего».
            int undone = _plan.UndoLast();
            Status = undone > 0 ? $"Отменён перенос элементов: {undone}" : "Отменять нечего";
            Rebuild();
        }

        [RelayCommand]
        private Task ApplyPlan()
        {
            // The empty-plan case is answered without entering the busy state.
            if (_plan.IsEmpty)
            {
                Status = "Нет подготовленных переносов";
                return Task.CompletedTask;
            }
            // The plan items are captured before the async work, so the count below refers to
            // exactly what was sent.
            var items = _plan.Items();
            return RunBusyAsync(async () =>
            {
                // Apply runs in the API context and returns one result per item.
                var results = await OnRevitAsync(_ => Service.Apply(Document, items));
                // The reload rereads the model and starts a new, empty plan, so applied moves are
                // not applied again.
                await ReloadAsync();
                // Results other than Moved are grouped by their Details text; with 10 items, 7
                // moved and failures "A" ×2 and "B" ×1, the status reads «Перенесено: 7, не
                // перенесено: 3», and the dialog lists «A — 2» and «B — 1».
                int moved = results.Count(r => r.Kind == WorksetMoveResultKind.Moved);
                var failed = results
                    .Where(r => r.Kind != WorksetMoveResultKind.Moved)
                    .GroupBy(r => r.Details)
                    .Select(g => g.Key + " — " + g.Count())
                    .ToList();
                Status = $"Перенесено: {moved}" + (failed.Count > 0 ? $", не перенесено: {items.Count - moved}" : string.Empty);
                if (failed.Count > 0)
                    Tell(MessageKind.Warning, Status, string.Join("\n", failed));
            });
        }

        [RelayCommand]
        private void ClearPlan()
        {
            // Clears every prepared move, not only the last one.
            _plan.Clear();
            Status = "Подготовленные переносы сброшены";
            Rebuild();
        }

        [RelayCommand]
        private Task Reload() => RunBusyAsync(ReloadAsync);

        /// <summary>Исправление замечания проверки: перенос его элементов в предложенный набор.</summary>
        [RelayCommand]
        private void FixFinding(AuditFinding? finding)
        {
            // A null finding or one without an automatic remedy leaves the plan unchanged.
            if (finding == null || !finding.CanAutoFix)
            {
                Status = "Для этого замечания нет автоматического исправления";
                return;
            }
            // The finding's elements are staged into its suggested workset like a manual move, so
            // UndoLast can revert them.
            MoveToWorkset(finding.ElementIds, finding.SuggestedTarget.Id);
        }

        /// <summary>Дерево, строки вкладки «Наборы» и проверка — по содержимому с учётом плана.</summary>
        private void Rebuild()
        {
            // Deltas give incoming and outgoing counts per workset id for the node titles.
            var deltas = _plan.Deltas();
            // Elements are grouped by the workset they will have after the plan, so a staged
            // element shows under its target.
            var byWorkset = _elements.GroupBy(e => _plan.EffectiveWorkset(e.Id)).ToDictionary(g => g.Key, g => g.ToList());

            Nodes.Clear();
            foreach (var workset in Worksets)
            {
                // A workset with no elements gets an empty list; elements in worksets missing from
                // Worksets are not shown.
                byWorkset.TryGetValue(workset.Id, out var content);
                deltas.TryGetValue(workset.Id, out var delta);
                Nodes.Add(new WorksetNodeViewModel(workset.Id, workset.Name,
                    WorksetContentBuilder.BuildGroups(content ?? new List<WorksetElementSnapshot>()), delta));
            }

            // Must follow the node loop, because Sync reads counts through NodeFor.
            Sets.Sync(Worksets, NodeFor);

            Findings.Clear();
            // Only open worksets take part in the audit.
            var refs = Worksets.Where(w => w.IsOpen).Select(w => new WorksetRef(w.Id, w.Name)).ToList();
            var matcher = new WorksetNameMatcher();
            // The auditor gets EffectiveWorkset, so findings describe the model as it will be
            // after the plan.
            foreach (var finding in WorksetAuditor.Run(refs, _elements, _plan.EffectiveWorkset, matcher.Match))
                Findings.Add(finding);

            // The target is resolved again by id against the new list; it becomes null when that
            // workset is gone.
            if (MoveTarget != null) MoveTarget = Worksets.FirstOrDefault(w => w.Id == MoveTarget.Id);
            // These are computed properties, so they are notified by hand after each rebuild.
            OnPropertyChanged(nameof(Worksets));
            OnPropertyChanged(nameof(MoveTargets));
            OnPropertyChanged(nameof(HasPlan));
            OnPropertyChanged(nameof(PlanCount));
        }

        // ---------------------------------------------------------------- вкладка «Правила»

        public IReadOnlyList<ConditionOption> ConditionOptions { get; }

        /// <summary>
        /// Every value of WorksetContentKind is offered for rules.
        /// </summary>
        public IReadOnlyList<WorksetContentKind> KindOptions { get; } =
            Enum.GetValues(typeof(WorksetContentKind)).Cast<WorksetContentKind>().ToList();

        public ObservableCollection<WorksetTemplateEntry> TemplateEntries { get; }

        [ObservableProperty] private WorksetTemplateEntry? _selectedEntry;

        [ObservableProperty] private string _templatePath = string.Empty;

        /// <summary>
        /// Starts from the default mask of a new LinkWorksetNamingSettings.
        /// </summary>
        [ObservableProperty] private string _linkMask = new LinkWorksetNamingSettings().Mask;

        [ObservableProperty] private bool _linkIncludeCad;

        /// <summary>Шаблон из того, что сейчас на экране.</summary>
        public WorksetTemplate CurrentTemplate() => new WorksetTemplate
        {
            Name = string.IsNullOrEmpty(TemplatePath) ? Document.Title : Path.GetFileNameWithoutExtension(TemplatePath),
            Worksets = TemplateEntries.ToList(),
            LinkNaming = new LinkWorksetNamingSettings { Mask = LinkMask, IncludeCad = LinkIncludeCad }
        };

        /// <summary>
        /// Replaces the entries and selects the first one; a template without LinkNaming falls back
        /// to the default mask and no CAD links.
        /// </summary>
        private void ShowTemplate(WorksetTemplate template)
        {
            TemplateEntries.Clear();
            foreach (var entry in template.Worksets) TemplateEntries.Add(entry);
            SelectedEntry = TemplateEntries.FirstOrDefault();
            LinkMask = template.LinkNaming?.Mask ?? new LinkWorksetNamingSettings().Mask;
            LinkIncludeCad = template.LinkNaming?.IncludeCad ?? false;
        }

        [RelayCommand]
        private void TemplateFromModel()
        {
            // Only names are taken from the model, with no rules. The path is cleared, so saving
            // suggests the document title and CurrentTemplate uses it as the name.
            ShowTemplate(new WorksetTemplate
            {
                Worksets = Worksets.Select(w => new WorksetTemplateEntry { Name = w.Name }).ToList()
            });
            TemplatePath = string.Empty;
            Status = $"Шаблон из модели: наборов {TemplateEntries.Count}";
        }

        [RelayCommand]
        private void OpenTemplate()
        {
            // The dialog starts in the folder of the store's last path or in its default folder.
            var dialog = new OpenFileDialog { Filter = TemplateFilter, InitialDirectory = StartFolder() };
            if (dialog.ShowDialog(Owner) != true) return;
            try
            {
                // Any load failure is reported in a dialog together with the file name.
                OpenTemplate(dialog.FileName);
            }
            catch (Exception ex)
            {
                Tell(MessageKind.Error, "Не удалось открыть шаблон", dialog.FileName + "\n\n" + ex.Message);
            }
        }

        /// <summary>Открывает шаблон; он становится последним для «Обновить наборы».</summary>
        public void OpenTemplate(string path)
        {
            // Does not catch; the dialog command above reports failures.
            ShowTemplate(_store.Load(path));
            TemplatePath = path;
            Status = $"Открыт шаблон «{Path.GetFileName(path)}»: наборов {TemplateEntries.Count}";
        }

        [RelayCommand]
        private void SaveTemplate()
        {
            // The suggested file name is the current template's name, or the document title for a
            // new one.
            var dialog = new SaveFileDialog
            {
                Filter = TemplateFilter,
                InitialDirectory = StartFolder(),
                FileName = string.IsNullOrEmpty(TemplatePath) ? Document.Title + ".json" : Path.GetFileName(TemplatePath)
            };
            if (dialog.ShowDialog(Owner) != true) return;
            try
            {
                SaveTemplate(dialog.FileName);
            }
            catch (Exception ex)
            {
                Tell(MessageKind.Error, "Не удалось сохранить шаблон", dialog.FileName + "\n\n" + ex.Message);
            }
        }

        public void SaveTemplate(string path)
        {
            // The template saved is CurrentTemplate, built from what is on screen.
            _store.Save(path, CurrentTemplate());
            TemplatePath = path;
            Status = $"Шаблон сохранён: «{Path.GetFileName(path)}»";
        }

        /// <summary>
        /// The folder is taken from the store's last path; an empty path, or one with no directory
        /// part, falls back to DefaultFolder.
        /// </summary>
        private string StartFolder()
        {
            string last = _store.LastPath;
            string folder = string.IsNullOrEmpty(last) ? _store.DefaultFolder : Path.GetDirectoryName(last) ?? _store.DefaultFolder;
            // The folder is created if needed, so the dialog can open in it.
            Directory.CreateDirectory(folder);
            return folder;
        }

        [RelayCommand]
        private void AddEntry()
        {
            // The new entry's name comes from WorksetNameRules.Suggest, given the names already in
            // the template.
            var entry = new WorksetTemplateEntry
            {
                Name = WorksetNameRules.Suggest("Новый рабочий набор", TemplateEntries.Select(e => e.Name))
            };
            TemplateEntries.Add(entry);
            SelectedEntry = entry;
        }

        [RelayCommand]
        private void RemoveEntry(WorksetTemplateEntry? entry)
        {
            // A null entry is ignored.
            if (entry != null) TemplateEntries.Remove(entry);
        }

        [RelayCommand]
        private void AddRule()
        {
            // A rule needs a selected template entry to go into.
            if (SelectedEntry == null) { Status = "Выберите набор шаблона"; return; }
            SelectedEntry.Rules.Add(new WorksetRule { Kind = WorksetContentKind.Model });
            // Правила — простой список; таблица перечитывает его целиком.
            var entry = SelectedEntry;
            // Setting null and back raises two change notifications, because the property does not
            // notify when it is set to the same object; the rule table then rereads the plain
            // list.
            SelectedEntry = null;
            SelectedEntry = entry;
        }

        /// <summary>Создаёт наборы шаблона, которых нет в модели.</summary>
        [RelayCommand]
        private Task CreateTemplateWorksets() =>
            CreateWorksetsAsync(TemplateEntries.Select(e => e.Name).ToList());

        [RelayCommand]
        private void ImportNames()
        {
            var dialog = new OpenFileDialog { Filter = "Список наборов (*.txt;*.csv)|*.txt;*.csv|Все файлы|*.*" };
            if (dialog.ShowDialog(Owner) != true) return;
            // The whole file is read synchronously; the creation task is not awaited, and
            // RunBusyAsync inside it handles its failures.
            _ = ImportNamesAsync(File.ReadAllText(dialog.FileName));
        }

        /// <summary>Создаёт наборы по списку имён (строка — набор); недопустимые имена перечисляет.</summary>
        public Task ImportNamesAsync(string text)
        {
            // Rejected names are reported before the accepted ones are created.
            var names = WorksetTemplateImport.NamesFromText(text, out var rejected);
            if (rejected.Count > 0)
                Tell(MessageKind.Warning, "Пропущены недопустимые имена", string.Join("\n", rejected));
            return CreateWorksetsAsync(names.ToList());
        }

        /// <summary>
        /// Creation is followed by a worksets-only refresh, so _elements and the plan stay as they
        /// are.
        /// </summary>
        private Task CreateWorksetsAsync(List<string> names)
        {
            return RunBusyAsync(async () =>
            {
                var result = await OnRevitAsync(_ => Service.CreateWorksets(Document, names));
                await RefreshWorksetsAsync();
                Status = result.Message;
            });
        }

        /// <summary>
        /// Наборы для связей по маске: недостающие наборы создаются сразу, перенос связей в них
        /// добавляется в план.
        /// </summary>
        [RelayCommand]
        private Task ProposeLinkWorksets()
        {
            // An invalid mask stops the command before any model access.
            if (!LinkWorksetNaming.IsValidMask(LinkMask))
            {
                Status = "Маска должна содержать {имя} и не содержать запрещённых символов";
                return Task.CompletedTask;
            }
            // Proposals come from the element snapshots already in memory.
            var proposals = LinkWorksetPlanner.Propose(_elements,
                new LinkWorksetNamingSettings { Mask = LinkMask, IncludeCad = LinkIncludeCad });
            if (proposals.Count == 0)
            {
                Status = "В модели нет связей";
                return Task.CompletedTask;
            }

            return RunBusyAsync(async () =>
            {
                var names = proposals.Select(p => p.WorksetName).ToList();
                // Missing worksets are created first; the refresh then makes their ids known.
                var created = await OnRevitAsync(_ => Service.CreateWorksets(Document, names));
                await RefreshWorksetsAsync();
                // Names are matched case-insensitively in the current culture; two worksets whose
                // names differ only in case make ToDictionary throw, and RunBusyAsync reports it.
                var ids = Worksets.ToDictionary(w => w.Name, w => w.Id, StringComparer.CurrentCultureIgnoreCase);
                // Proposals whose workset still does not exist are skipped; each element id is
                // paired with its target workset id and staged in the plan.
                int moved = _plan.MoveMany(proposals
                    .Where(p => ids.ContainsKey(p.WorksetName))
                    .SelectMany(p => p.ElementIds.Select(id => new KeyValuePair<long, int>(id, ids[p.WorksetName]))));
                Rebuild();
                // Reports proposals, created worksets and staged moves.
                Status = $"Наборов для связей: {proposals.Count} (создано: {created.Changed}); подготовлен перенос: {moved}";
            });
        }

        /// <summary>Раскладывает элементы по правилам шаблона: переносы добавляются в план.</summary>
        [RelayCommand]
        private Task ApplyRules()
        {
            // The template is built from what is on screen at the moment the command starts.
            var template = CurrentTemplate();
            // Without a single non-empty rule there is nothing to evaluate and the model is not
            // read.
            if (!template.Worksets.SelectMany(w => w.Rules).Any(r => !r.IsEmpty))
            {
                Status = "В шаблоне нет правил";
                return Task.CompletedTask;
            }

            return RunBusyAsync(async () =>
            {
                // The engine lists which parameter values it needs for which elements.
                var requests = WorksetRuleEngine.ParameterRequests(_elements, template);
                // Every parameter read happens in one queued call. The result maps a parameter
                // name, ignoring case in the current culture, to values by element id.
                var values = await OnRevitAsync(_ => requests.ToDictionary(
                    r => r.Key,
                    r => Service.ReadParameterValues(Document, r.Value, r.Key),
                    StringComparer.CurrentCultureIgnoreCase));
                // Rules see elements where the plan puts them. A value lookup returns null when
                // the parameter was not read or the element has no value for it.
                var rulePlan = WorksetRuleEngine.Build(_elements, _plan.EffectiveWorkset, template,
                    Worksets.ToDictionary(w => w.Name, w => w.Id, StringComparer.CurrentCultureIgnoreCase),
                    (name, id) => values.TryGetValue(name, out var byId) && byId.TryGetValue(id, out var value) ? value : null);
                // Moves from the rules are added on top of the existing plan.
                int moved = _plan.MoveMany(rulePlan.Moves);
                Rebuild();
                Status = WorksetRulePlanReport.Headline(rulePlan) + $". В план добавлено: {moved}";
            });
        }
    }
}
