/*
 * Holds the state and logic shared by the link updater tabs. Links holds one row per model link,
 * followed by rows queued for adding. Every reload rebuilds the model rows from the service and
 * matches them against ScannedFiles, the tab's last search result. Names match exactly or with a
 * suffix that starts with a non-alphanumeric character. An exact match preselects its file and so
 * marks the row for reload. The add dialog produces the pending rows. Apply runs reloads, then
 * adds, then workset or pin edits, reloads the table and colours rows by result. Run wraps Apply
 * with counts, a confirmation and a report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater;
using LorroFen.Services.Common.Logging;
using LorroFen.Views.BIM;
using Microsoft.Extensions.Logging;

namespace LorroFen.ViewModels.BIM;

/// <summary>
/// Общая логика вкладок загрузчика связей: таблица связей модели, сопоставление с
/// найденными файлами, отбор на добавление, выполнение и отчёт.
/// </summary>
public abstract partial class LinkUpdaterTabViewModelBase : ObservableObject
{
    protected readonly LinkUpdaterViewModel Owner;
    protected readonly ILogger Logger = Log.For<LinkUpdaterTabViewModelBase>();

    /// <summary>
    /// ReloadLinks replaces this collection as a whole, so the property raises a change and the
    /// table rebinds to the new collection.
    /// </summary>
    [ObservableProperty] private ObservableCollection<LinkUpdaterRowViewModel> _links = new();
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// IsNotBusy is raised with every change, so bindings to the negation update too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool _isBusy;

    protected LinkUpdaterTabViewModelBase(LinkUpdaterViewModel owner)
    {
        Owner = owner;
        // This runs from the base constructor, before the derived constructor body, while
        // ScannedFiles is still empty, so no row gets options or a selection yet.
        ReloadLinks();
    }

    /// <summary>Ключ скрытых колонок в настройках — свой у каждой вкладки.</summary>
    public abstract string ColumnsKey { get; }

    public bool IsNotBusy => !IsBusy;

    public ObservableCollection<string> WorksetNames => Owner.WorksetNames;

    public bool IsWorkshared => Owner.IsWorkshared;

    /// <summary>Файлы последнего поиска.</summary>
    public IReadOnlyList<ScannedFile> ScannedFiles { get; private set; } = Array.Empty<ScannedFile>();

    protected Document Doc => Owner.Doc;

    protected ILinkUpdaterService Service => Owner.Service;

    // ---------------------------------------------------------------- видимость колонок

    public IReadOnlyList<string> GetHiddenColumns(string key) =>
        Owner.Settings.HiddenColumns.TryGetValue(key, out List<string> hidden) ? hidden : new List<string>();

    public void SaveHiddenColumns(string key, IReadOnlyList<string> hidden)
    {
        // ToList stores a copy, not the caller's list.
        Owner.Settings.HiddenColumns[key] = hidden.ToList();
        Owner.SaveSettings();
    }

    // ---------------------------------------------------------------- связи и сопоставление

    /// <summary>Перечитывает связи модели; строки на добавление остаются в конце таблицы.</summary>
    protected void ReloadLinks()
    {
        // Pending rows are kept as the same objects. Model rows are new objects from the service,
        // so their checkboxes, chosen files and unapplied workset or pin edits are lost.
        List<LinkUpdaterRowViewModel> pending = Links.Where(r => r.IsPendingAdd).ToList();
        var rows = new ObservableCollection<LinkUpdaterRowViewModel>(
            Service.GetLinks(Doc).Select(info => new LinkUpdaterRowViewModel(info)));
        foreach (LinkUpdaterRowViewModel row in pending)
        {
            rows.Add(row);
        }

        Links = rows;
        // Matching runs again against the last scan, so the new rows get their file options back.
        MatchRows();
    }

    /// <summary>Запоминает найденные файлы и сопоставляет их со связями.</summary>
    public void ApplyScan(IReadOnlyList<ScannedFile> files)
    {
        // Null becomes an empty list, so the count below and later matching never see null.
        ScannedFiles = files ?? Array.Empty<ScannedFile>();
        int matched = MatchRows();
        StatusText = $"Найдено файлов: {ScannedFiles.Count}. Связей с найденным файлом: {matched}";
    }

    /// <summary>
    /// Подставляет каждой связи найденные файлы: сначала с тем же именем, затем с именем,
    /// отличающимся суффиксом. Файл с тем же именем выбирается сразу. Возвращает число
    /// связей, для которых что-то нашлось.
    /// </summary>
    private int MatchRows()
    {
        int matched = 0;
        // Pending rows and links that cannot be reloaded get no options.
        foreach (LinkUpdaterRowViewModel row in Links.Where(r => !r.IsPendingAdd && r.IsReloadable))
        {
            List<FoundOption> options = Match(row.LinkName, ScannedFiles);
            // «Показать все» is added only when some scanned files are not among the matches. With
            // 10 files and 2 matches, the row gets 3 options; when every file matches, it is left
            // out.
            if (options.Count < ScannedFiles.Count)
            {
                options.Add(FoundOption.ShowAll);
            }

            row.FoundOptions = new ObservableCollection<FoundOption>(options);
            // An exact match gets selected, and through OnSelectedFoundChanged that marks the
            // reloadable row for reload. With only fuzzy matches the selection stays null and the
            // user must choose.
            row.SelectedFound = options.FirstOrDefault(o => o.Kind == MatchKind.Exact);
            // Counts rows that have at least one real file. A row whose only option is «Показать
            // все» is not counted.
            if (options.Any(o => !o.IsShowAll))
            {
                matched++;
            }
        }

        return matched;
    }

    /// <summary>Файлы для связи: с тем же именем (Exact), затем с суффиксом к имени (Fuzzy).</summary>
    public static List<FoundOption> Match(string linkName, IReadOnlyList<ScannedFile> files) =>
        files.Select(f => new FoundOption(f, Kind(linkName, f.NameWithoutExtension)))
            .Where(o => o.Kind != MatchKind.None)
            .OrderBy(o => o.Kind == MatchKind.Exact ? 0 : 1)
            .ThenBy(o => o.File!.NameWithoutExtension, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Одно имя — другое с суффиксом: «АР» и «АР_v2», «АР-отсоединено», «АР (2)».
    /// Суффикс начинается не с буквы и не с цифры, так что «АР» и «АРХ» не совпадают.
    /// </summary>
    private static MatchKind Kind(string linkName, string fileName)
    {
        // Case-insensitive equality is Exact. Otherwise either name may be the longer one, so a
        // link «АР_v2» also gets the file «АР» as Fuzzy.
        if (string.Equals(linkName, fileName, StringComparison.OrdinalIgnoreCase))
        {
            return MatchKind.Exact;
        }

        return HasSuffix(fileName, linkName) || HasSuffix(linkName, fileName) ? MatchKind.Fuzzy : MatchKind.None;
    }

    /// <summary>
    /// Example: with shorter «АР» and longer «АР_v2», the length 5 is greater than 2, the prefix
    /// matches, and the character at index 2 is «_», which is not a letter or digit, so the result
    /// is true. For «АРХ» that character is «Х», so the result is false. The length check keeps an
    /// empty name from prefixing everything.
    /// </summary>
    private static bool HasSuffix(string longer, string shorter) =>
        shorter.Length > 0 && longer.Length > shorter.Length
        && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase)
        && !char.IsLetterOrDigit(longer[shorter.Length]);

    /// <summary>«Показать все»: вместо результата поиска — все найденные файлы.</summary>
    public void ShowAllForRow(LinkUpdaterRowViewModel row, FoundOption? prior)
    {
        // Matches are computed again so the full list reuses their options and keeps the Exact or
        // Fuzzy kind, and with it the «(похожее имя)» label. All other files get MatchKind.None.
        List<FoundOption> matches = Match(row.LinkName, ScannedFiles);
        var all = ScannedFiles
            .OrderBy(f => f.NameWithoutExtension, StringComparer.OrdinalIgnoreCase)
            .Select(f => matches.FirstOrDefault(m => m.File == f) ?? new FoundOption(f, MatchKind.None))
            .ToList();
        row.FoundOptions = new ObservableCollection<FoundOption>(all);
        // The choice made before «Показать все» stays chosen when its file is in the full list.
        row.SelectedFound = prior is { IsShowAll: false } ? all.FirstOrDefault(o => o.File == prior.File) : null;
    }

    // ---------------------------------------------------------------- добавление

    /// <summary>Окно выбора файлов на добавление по найденным файлам.</summary>
    public AddLinksViewModel CreateAddLinksViewModel(IReadOnlyList<ScannedFile> files)
    {
        // Names already linked in the model plus names already queued, so queuing a file a second
        // time shows it as already linked.
        HashSet<string> taken = Service.GetLinkedFileNames(Doc);
        taken.UnionWith(Links.Where(r => r.IsPendingAdd).Select(r => r.LinkName));
        SelfModelInfo self = Owner.SelfModel;
        var matcher = new WorksetNameMatcher();
        var vm = new AddLinksViewModel
        {
            IsWorkshared = IsWorkshared,
            WorksetNames = new ObservableCollection<string>(WorksetNames),
            HiddenColumns = GetHiddenColumns("add"),
            SaveHiddenColumns = hidden => SaveHiddenColumns("add", hidden)
        };
        foreach (ScannedFile file in files.OrderBy(f => f.NameWithoutExtension, StringComparer.OrdinalIgnoreCase))
        {
            // A file counts as the open model itself when its path equals the model's own path or
            // its central path. Such rows are shown as Error, and rows already linked are shown as
            // Warning.
            bool isSelf = SamePath(file.FullPath, self.FullPath) || SamePath(file.FullPath, self.CentralPath);
            bool already = taken.Contains(file.NameWithoutExtension);
            vm.Files.Add(new AddLinkRowViewModel(file)
            {
                IsSelfModel = isSelf,
                AlreadyLinked = already,
                SelectedWorkset = matcher.Match(file.NameWithoutExtension, WorksetNames.ToList()) ?? string.Empty,
                RowState = isSelf ? LinkRowState.Error : already ? LinkRowState.Warning : LinkRowState.None
            });
        }

        return vm;
    }

    /// <summary>
    /// If either path is blank the result is false, so an empty central path never matches
    /// anything.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Ставит отобранные файлы в таблицу строками «будет добавлена».</summary>
    public void AddPending(IReadOnlyList<PendingLinkRequest> requests)
    {
        foreach (PendingLinkRequest request in requests)
        {
            // New rows go to the end, after the model rows, which is also where ReloadLinks keeps
            // them.
            Links.Add(new LinkUpdaterRowViewModel(request));
        }

        // Counts every pending row, including ones queued earlier.
        StatusText = $"Отобрано на добавление: {Links.Count(r => r.IsPendingAdd)}";
    }

    public void RemovePendingRows(List<LinkUpdaterRowViewModel> rows)
    {
        // Only pending rows are removed; model rows passed in are ignored.
        foreach (LinkUpdaterRowViewModel row in rows.Where(r => r.IsPendingAdd))
        {
            Links.Remove(row);
        }
    }

    protected void ShowAddLinks(Window owner, IReadOnlyList<ScannedFile> files)
    {
        // An empty search result does not open the dialog.
        if (files.Count == 0)
        {
            StatusText = "Файлов моделей не найдено";
            return;
        }

        AddLinksViewModel vm = CreateAddLinksViewModel(files);
        var view = new AddLinksView { DataContext = vm, Owner = owner };
        if (view.ShowDialog() == true)
        {
            // Selection is filled only on confirmation, so a cancelled dialog queues nothing.
            AddPending(vm.Selection);
        }
    }

    // ---------------------------------------------------------------- рабочие наборы

    /// <summary>Подбирает каждой связи рабочий набор модели по имени.</summary>
    [RelayCommand]
    private void AutoWorksets()
    {
        var matcher = new WorksetNameMatcher();
        int found = 0;
        // Pending rows are included. A row keeps its workset when the matcher returns null.
        foreach (LinkUpdaterRowViewModel row in Links)
        {
            string match = matcher.Match(row.LinkName, WorksetNames.ToList());
            if (match != null)
            {
                row.SelectedWorkset = match;
                found++;
            }
        }

        StatusText = $"Рабочий набор подобран для связей: {found}";
    }

    // ---------------------------------------------------------------- выполнение

    /// <summary>
    /// Перезагружает отмеченные связи из выбранных файлов, добавляет отобранные, применяет
    /// рабочие наборы и фиксацию. Без «Продолжать при ошибках» останавливается на первой
    /// ошибке Revit. Возвращает результаты всех операций.
    /// </summary>
    public List<LinkOperationResult> Apply()
    {
        var results = new List<LinkOperationResult>();
        // Holds the result for each link type touched, keyed by type id. ReloadLinks at the end
        // builds new row objects, and this map is how the results find them.
        var byType = new Dictionary<ElementId, LinkOperationResult>();
        // A copy is iterated because successful adds remove rows from Links during the loop.
        var rows = Links.ToList();
        bool stop = false;

        foreach (LinkUpdaterRowViewModel row in rows.Where(r => !r.IsPendingAdd && r.IsSelected && r.ChosenFile != null))
        {
            // Only rows that are marked and have a real file chosen are reloaded.
            LinkOperationResult result = Service.ReloadFromPath(Doc, row.TypeId, row.ChosenFile!.File!.FullPath, row.IsWorksetClosed);
            results.Add(result);
            byType[row.TypeId] = result;
            // Without ContinueOnRevitErrors, a failed reload ends all three phases, so adds and
            // edits do not run.
            if (!result.Success && !Owner.ContinueOnRevitErrors)
            {
                stop = true;
                break;
            }
        }

        if (!stop)
        {
            foreach (LinkUpdaterRowViewModel row in rows.Where(r => r.IsPendingAdd))
            {
                PendingLinkRequest request = row.Request!;
                LinkOperationResult result = Service.AddLink(Doc, request.File.FullPath, request.Placement,
                    row.SelectedWorkset, row.IsPinned);
                results.Add(result);
                if (result.Success)
                {
                    // The added link returns from ReloadLinks as a model row, and its result is
                    // found there by the created type id.
                    Links.Remove(row);
                    byType[result.CreatedTypeId] = result;
                }
                else
                {
                    // A failed pending row survives the reload, so its result is shown on the row
                    // directly.
                    row.SetResult(result);
                    if (!Owner.ContinueOnRevitErrors)
                    {
                        stop = true;
                        break;
                    }
                }
            }
        }

        if (!stop)
        {
            // Workset changes count only in a workshared model; pending rows are left out.
            List<LinkUpdaterRowViewModel> changed = rows
                .Where(r => !r.IsPendingAdd && (r.PinChanged || (IsWorkshared && r.WorksetChanged)))
                .ToList();
            // Only changed fields are sent and the other is null; a pin-only change, for example,
            // has WorksetName null.
            List<LinkApplyChange> changes = changed.Select(r => new LinkApplyChange
            {
                TypeId = r.TypeId,
                InstanceIds = r.Info!.InstanceIds,
                LinkName = r.LinkName,
                WorksetName = r.WorksetChanged ? r.SelectedWorkset.Trim() : null,
                Pinned = r.PinChanged ? r.IsPinned : null
            }).ToList();
            foreach (LinkOperationResult result in Service.ApplyWorksetAndPin(Doc, changes))
            {
                results.Add(result);
                // Results are matched back to rows by link name. A type that already holds a
                // reload or add result keeps that result.
                LinkUpdaterRowViewModel row = changed.FirstOrDefault(r => r.LinkName == result.LinkName);
                if (row != null && !byType.ContainsKey(row.TypeId))
                {
                    byType[row.TypeId] = result;
                }
            }
        }

        // The table is reloaded even after a stop, so it always shows the model after partial
        // work.
        ReloadLinks();
        foreach (LinkUpdaterRowViewModel row in Links.Where(r => !r.IsPendingAdd))
        {
            if (byType.TryGetValue(row.TypeId, out LinkOperationResult result))
            {
                row.SetResult(result);
            }
        }

        int failed = results.Count(r => !r.Success);
        // For example, 5 results with 1 failure give «Выполнено операций: 4, с ошибкой: 1», plus
        // the stop note if a phase was cut short.
        StatusText = $"Выполнено операций: {results.Count - failed}" + (failed > 0 ? $", с ошибкой: {failed}" : string.Empty)
            + (stop ? ". Остановлено на ошибке Revit" : string.Empty);
        Logger.LogInformation("Загрузчик связей: операций {Count}, с ошибкой {Failed}", results.Count, failed);
        return results;
    }

    [RelayCommand]
    private void Run(Window owner)
    {
        if (IsBusy)
        {
            return;
        }

        // These counts use the same filters as Apply, so the confirmation lists what Apply will
        // run.
        int reloads = Links.Count(r => !r.IsPendingAdd && r.IsSelected && r.ChosenFile != null);
        int adds = Links.Count(r => r.IsPendingAdd);
        int edits = Links.Count(r => !r.IsPendingAdd && (r.PinChanged || (IsWorkshared && r.WorksetChanged)));
        if (reloads + adds + edits == 0)
        {
            StatusText = "Нечего выполнять: отметьте связи, выберите файлы или измените набор и фиксацию";
            return;
        }

        if (!ConfirmDialog.Ask(owner, "Обновить/добавить связи",
                $"Перезагрузить связей: {reloads}\nДобавить связей: {adds}\nИзменить набор/фиксацию: {edits}\n\nВыполнить?"))
        {
            return;
        }

        // IsBusy stays set through Apply and is cleared in finally, even on failure. The report
        // opens only after Apply succeeds.
        IsBusy = true;
        List<LinkOperationResult> results;
        try
        {
            results = Apply();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Сбой загрузчика связей");
            StatusText = "Сбой: " + ex.Message;
            return;
        }
        finally
        {
            IsBusy = false;
        }

        new LinkReportView { DataContext = results, Owner = owner }.ShowDialog();
    }

    // ---------------------------------------------------------------- диагностика

    /// <summary>Диагностика координат выбранных связей (пустой список — всех) в журнал.</summary>
    public void DumpCoordinates(List<LinkUpdaterRowViewModel> rows)
    {
        IEnumerable<LinkUpdaterRowViewModel> chosen = rows.Count == 0 ? Links : rows;
        // Pending rows have no valid type id and are dropped, and Distinct keeps each type once.
        List<ElementId> typeIds = chosen.Where(r => !r.IsPendingAdd).Select(r => r.TypeId).Distinct().ToList();
        // The service returns the text that becomes the status.
        StatusText = Service.DumpCoordinateDiagnostics(Doc, typeIds);
    }

    [RelayCommand]
    private void Close(Window owner)
    {
        // Closing is ignored while a run or a server read is in progress.
        if (!IsBusy)
        {
            owner?.Close();
        }
    }
}
