/*
 * Checks the elements of the chosen scope and categories against the required specification
 * parameters, lists one row per issue and fixes the rows the user checks. Each command runs inside
 * Guard, which logs errors and shows them in a dialog, and RunAsync, which shows the busy state
 * and runs the work on the Revit task queue. Check stores the collected facts in `_facts`; those
 * facts feed the value suggestions and the element count in the summary. ApplyFixes adds
 * parameters to families before it opens its transaction, then adds project parameters and writes
 * values inside it. Fix runs Check again in the same queued call, so the rows shown afterwards are
 * what remains.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Core.SpecCheck;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using LorroFen.Services.GALVODOR.Specification3;
using LorroFen.Services.SpecCheck;
using LorroFen.ViewModels.GALVODOR.Specification3;
using LorroFen.Views.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Nice3point.Revit.Extensions;

namespace LorroFen.ViewModels.SpecCheck;

/// <summary>
/// «Проверка спецификации»: находит элементы, которые не попадут в спецификацию как надо, и
/// исправляет отмеченные строки. Модель читается и меняется через очередь Revit.
/// </summary>
public sealed partial class SpecCheckViewModel : ObservableObject
{
    private const string CommandTitle = "Проверка спецификации";

    private readonly Document _doc;
    private readonly RevitTaskQueue _revit;
    private readonly ILogger _log = Log.For<SpecCheckViewModel>();

    /// <summary>Факты последней проверки — для подсказок значений.</summary>
    private List<ElementFacts> _facts = [];

    public SpecCheckViewModel(UIApplication app, RevitTaskQueue revit)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        _doc = uidoc.Document;
        _revit = revit;

        // Requirements, categories and groups are read once, when the window opens. Only
        // categories present in the model are listed, and each starts checked.
        Requirements = SpecCheckService.Requirements(_doc);
        foreach (SpecCheckCategory category in SpecCheckService.CategoriesInModel(_doc))
            Categories.Add(new SpecCheckCategoryItem(category, OnCategoriesChanged));
        Groups = SpecCheckService.ParameterGroups();
        // Uses the default group when present, otherwise the first group, or null when there are
        // none.
        _selectedGroup = Groups.FirstOrDefault(g => g.Key == SpecCheckService.DefaultGroupKey) ?? Groups.FirstOrDefault();

        // The selection count in the label is taken once, when the window opens.
        Scopes = SpecOptions.Create([
            ("Весь проект", SpecScope.Project, null),
            ("Видимое на виде", SpecScope.ActiveView, null),
            ($"Выбранное ({uidoc.Selection.GetElementIds().Count})", SpecScope.Selection, null)
        ], SpecScope.Project, s =>
        {
            // Choosing a scope sets Scope and moves the mark in the list to that option.
            Scope = s;
            SpecOptions.Mark(Scopes, s);
        });
    }

    // ------------------------------------------------------------------
    // Свойства
    // ------------------------------------------------------------------

    public bool IsFor(Document doc) => doc.Equals(_doc);

    public ObservableCollection<SpecOption<SpecScope>> Scopes { get; }

    [ObservableProperty] private SpecScope _scope;

    /// <summary>Категории для проверки (всплывающий список), все отмечены.</summary>
    public ObservableCollection<SpecCheckCategoryItem> Categories { get; } = [];

    /// <summary>
    /// For example, 3 of 5 checked gives "Категории: 3 из 5". Each item's change callback raises
    /// this property.
    /// </summary>
    public string CategoriesText => $"Категории: {Categories.Count(c => c.IsChecked)} из {Categories.Count}";

    /// <summary>Проверяемые параметры (всплывающий список) — из «Параметров спецификации».</summary>
    public List<SpecRequirement> Requirements { get; }

    public string ParametersHint => SpecParameters.WhereToChange;

    /// <summary>Группа параметров, в которую добавляются недостающие параметры.</summary>
    public List<ParamGroupOption> Groups { get; }

    [ObservableProperty] private ParamGroupOption _selectedGroup;

    /// <summary>Свой файл общих параметров (ФОП); пусто — файл, заданный в Revit.</summary>
    [ObservableProperty] private string _sharedFile = "";

    public ObservableCollection<SpecIssueRow> Rows { get; } = [];

    /// <summary>
    /// Not raised automatically; Show raises it after it replaces the rows.
    /// </summary>
    public bool HasRows => Rows.Count > 0;

    [ObservableProperty] private string _summaryText = "";

    /// <summary>Что не удалось при последнем исправлении.</summary>
    public ObservableCollection<string> Problems { get; } = [];

    /// <summary>
    /// Not raised automatically; Fix raises it after it refills Problems.
    /// </summary>
    public bool HasProblems => Problems.Count > 0;

    [ObservableProperty] private string _resultText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool _isBusy;

    /// <summary>
    /// Raised together with IsBusy through NotifyPropertyChangedFor.
    /// </summary>
    public bool IsNotBusy => !IsBusy;

    [ObservableProperty] private string _busyText = "";

    private void OnCategoriesChanged() => OnPropertyChanged(nameof(CategoriesText));

    /// <summary>
    /// Existing rows get the new group label and recompute their fix text, with no new check.
    /// </summary>
    partial void OnSelectedGroupChanged(ParamGroupOption value)
    {
        foreach (SpecIssueRow row in Rows)
        {
            row.GroupLabel = value?.Label ?? "";
            row.RefreshFix();
        }
    }

    // ------------------------------------------------------------------
    // Работа с моделью (в контексте Revit API)
    // ------------------------------------------------------------------

    /// <summary>Проверяет элементы области и отмеченных категорий; строка — проблема типоразмера.</summary>
    internal List<SpecIssueRow> Check(UIApplication app)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        if (uidoc == null || !IsFor(uidoc.Document))
            throw new InvalidOperationException("Модель окна сейчас не активна. Перейдите в неё и повторите.");

        List<BuiltInCategory> categories = Categories.Where(c => c.IsChecked).Select(c => c.Category.Id).ToList();
        // With no active view, InvalidElementId is passed.
        List<ElementFacts> facts = SpecCheckService.Collect(_doc, Scope, uidoc.ActiveView?.Id ?? ElementId.InvalidElementId,
            uidoc.Selection.GetElementIds(), categories, Requirements);
        // Stored before the issues are mapped, so Show's element count matches this check.
        _facts = facts;

        string group = SelectedGroup?.Label ?? "";
        return SpecChecker.Check(facts, Requirements)
            .Select(issue => new SpecIssueRow(issue)
            {
                GroupLabel = group,
                Suggestions = SpecSuggestions.For(issue, facts)
            })
            .ToList();
    }

    /// <summary>
    /// Исправляет отмеченные строки: недостающие параметры — в семейства (без открытой транзакции)
    /// или параметром проекта, затем значения и количества — одной транзакцией.
    /// </summary>
    internal (int Added, int Written, List<string> Problems) ApplyFixes(IReadOnlyList<SpecIssueRow> rows, Action<string> progress)
    {
        // Takes a list of rows to fix and a progress callback. It returns the number of added
        // parameters, the number of written values and the problem texts; `added` counts rows, not
        // parameters.
        List<string> problems = [];
        int added = 0;
        // A blank shared parameter file path becomes null.
        string fop = string.IsNullOrWhiteSpace(SharedFile) ? null : SharedFile;
        string groupKey = SelectedGroup?.Key;

        List<SpecIssueRow> missing = rows.Where(r => r.Issue.Kind == IssueKind.Missing).ToList();
        // Missing parameters of loadable families in family mode go into the families. All other
        // missing rows, system ones included, get a project parameter.
        List<SpecIssueRow> toFamilies = missing.Where(r => r.FamilyMode && !r.IsSystem).ToList();
        List<SpecIssueRow> toProject = missing.Except(toFamilies).ToList();

        // Семейства редактируются и загружаются без открытой транзакции в проекте.
        HashSet<long> familiesDone = [];
        // This runs before the transaction below starts, because family editing and loading need
        // no open transaction in the project.
        if (toFamilies.Count > 0)
        {
            FamilyAddResult result = SpecCheckService.AddToFamilies(_doc,
                toFamilies.Select(r => new FamilyParamRequest
                {
                    FamilyId = r.Issue.FamilyId,
                    Parameter = r.Parameter,
                    IsInstance = !r.IsTypeKind
                }).ToList(),
                fop, groupKey, progress);
            familiesDone = result.Done;
            // Counts a row only when its family is in the result's Done set.
            added += toFamilies.Count(r => familiesDone.Contains(r.Issue.FamilyId));
            problems.AddRange(result.Problems);
        }

        // Maps category display names back to ids. When names repeat, the first category wins.
        Dictionary<string, BuiltInCategory> byName = Categories
            .GroupBy(c => c.Category.Name)
            .ToDictionary(g => g.Key, g => g.First().Category.Id);

        using Transaction t = new(_doc, "LorroFen: исправление спецификации");
        t.Start();

        // Один параметр проекта на имя и вид (экземпляр/тип) — со всеми категориями его строк.
        foreach (IGrouping<(string Parameter, bool IsType), SpecIssueRow> project in toProject.GroupBy(r => (r.Parameter, r.IsTypeKind)))
        {
            List<BuiltInCategory> categories = project
                .Select(r => byName.TryGetValue(r.Category, out BuiltInCategory c) ? c : (BuiltInCategory?)null)
                .Where(c => c != null).Select(c => c.Value).Distinct().ToList();
            string reason = SpecCheckService.AddProjectParameter(_doc, project.Key.Parameter, categories, fop,
                !project.Key.IsType, groupKey);
            // A null reason means success. Otherwise the reason goes to problems and none of the
            // group's rows count.
            if (reason == null)
                added += project.Count();
            else
                problems.Add(reason);
        }

        List<SpecValueWrite> writes = [];
        foreach (SpecIssueRow row in rows)
        {
            switch (row.Issue.Kind)
            {
                // The `when` covers both kinds, so Missing and Empty rows are written only when
                // they have a non-blank value.
                case IssueKind.Missing or IssueKind.Empty when !string.IsNullOrWhiteSpace(row.Value):
                    // Семейство, куда параметр добавить не удалось, уже в списке причин.
                    if (toFamilies.Contains(row) && !familiesDone.Contains(row.Issue.FamilyId))
                        continue;
                    writes.Add(new SpecValueWrite
                    {
                        Parameter = row.Parameter,
                        ElementIds = row.Issue.ElementIds.ToList(),
                        TypeId = row.Issue.TypeId,
                        // A parameter just added lives where its role puts it; an empty one where it was found.
                        ToType = row.Issue.Kind == IssueKind.Missing ? row.IsTypeKind : row.Issue.IsTypeParameter,
                        Text = row.Value.Trim()
                    });
                    break;
                // Quantity rows are written only when there are per-element numbers to set.
                case IssueKind.QuantityUnder when row.Issue.QuantityFix.Count > 0:
                    writes.Add(new SpecValueWrite
                    {
                        Parameter = row.Parameter,
                        ElementIds = row.Issue.QuantityFix.Keys.ToList(),
                        TypeId = row.Issue.TypeId,
                        Numbers = row.Issue.QuantityFix
                    });
                    break;
            }
        }

        (int written, List<string> writeProblems) = SpecCheckService.Write(_doc, writes);
        problems.AddRange(writeProblems);
        t.Commit();

        return (added, written, problems);
    }

    // ------------------------------------------------------------------
    // Команды окна
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task Run() => await Guard(async () =>
    {
        List<SpecIssueRow> rows = await RunAsync("Проверка модели…", Check);
        Show(rows);
    });

    [RelayCommand]
    private async Task Fix() => await Guard(async () =>
    {
        // Fixes only checked, fixable rows that do not still wait for a value.
        List<SpecIssueRow> rows = Rows.Where(r => r.IsChecked && r.CanFix && !r.NeedsValue).ToList();
        if (rows.Count == 0)
        {
            // Asks for values if any row, checked or not, still needs one.
            ResultText = Rows.Any(r => r.NeedsValue)
                ? "Введите значения в отмеченные строки."
                : "Отметьте строки, которые нужно исправить.";
            return;
        }

        var result = await RunAsync("Исправление…", app =>
        {
            // The progress text is assigned to BusyText from inside the queued work.
            var fixedRows = ApplyFixes(rows, text => BusyText = text);
            // После исправления — повторная проверка: она показывает, что осталось.
            return (Fixed: fixedRows, Rows: Check(app));
        });

        Show(result.Rows);
        Problems.Clear();
        foreach (string problem in result.Fixed.Problems)
            Problems.Add(problem);
        OnPropertyChanged(nameof(HasProblems));
        ResultText = $"Добавлено параметров: {result.Fixed.Added}. Записано значений: {result.Fixed.Written}."
                     + (result.Fixed.Problems.Count > 0 ? $" Не выполнено: {result.Fixed.Problems.Count}." : "");
    });

    [RelayCommand]
    private async Task OpenFamily(SpecIssueRow row) => await Guard(async () =>
    {
        if (row == null || row.Issue.ElementIds.Count == 0)
            return;

        // Opens the family of the row's first element. A non-null result is the reason shown to
        // the user.
        string reason = await RunAsync("Открытие семейства…",
            app => SpecCheckService.OpenFamily(app, row.Issue.ElementIds[0]));
        if (reason != null)
            MessageDialog.Info(CommandTitle, "Семейство не открыто", reason);
    });

    [RelayCommand]
    private async Task Select(SpecIssueRow row) => await Guard(async () =>
    {
        if (row == null || row.Issue.ElementIds.Count == 0)
            return;

        await RunAsync("Выделение в модели…", app =>
        {
            UIDocument uidoc = app.ActiveUIDocument;
            // Does nothing when another document is active; the false result is not used.
            if (uidoc == null || !IsFor(uidoc.Document))
                return false;

            // Ids of elements that no longer exist are dropped. An empty list then clears the
            // selection, and the view is zoomed only when something remains.
            List<ElementId> ids = row.Issue.ElementIds
                .Select(id => id.ToElementId())
                .Where(id => uidoc.Document.GetElement(id) != null)
                .ToList();
            uidoc.Selection.SetElementIds(ids);
            if (ids.Count > 0)
                uidoc.ShowElements(ids);
            return true;
        });
    });

    [RelayCommand]
    private void BrowseSharedFile()
    {
        // Only .txt files are offered. Cancelling keeps the current path.
        OpenFileDialog dialog = new() { Filter = "Файл общих параметров (*.txt)|*.txt" };
        if (dialog.ShowDialog() == true)
            SharedFile = dialog.FileName;
    }

    /// <summary>
    /// Replaces the rows shown. The element count comes from `_facts`, the facts of the last Check.
    /// </summary>
    private void Show(List<SpecIssueRow> rows)
    {
        Rows.Clear();
        foreach (SpecIssueRow row in rows)
            Rows.Add(row);
        OnPropertyChanged(nameof(HasRows));

        SummaryText = rows.Count == 0
            ? "Проблем не найдено."
            : $"Проблем: {rows.Count} (обязательных: {rows.Count(r => r.IsRequired)}), элементов: {_facts.Count}.";
    }

    /// <summary>
    /// Sets the busy state, yields, shows the wait cursor and runs the work on the queue. The
    /// finally block restores the cursor, busy text and flag even when the work throws.
    /// </summary>
    private async Task<T> RunAsync<T>(string busyText, Func<UIApplication, T> work)
    {
        IsBusy = true;
        BusyText = busyText;

        try
        {
            // The yield lets the busy text render before the Revit work blocks the window.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            Mouse.OverrideCursor = Cursors.Wait;
            return await _revit.RunAsync(work);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            BusyText = "";
            IsBusy = false;
        }
    }

    /// <summary>
    /// Wraps a command. A cancellation is swallowed; any other error is logged and shown in an
    /// error dialog, so it never reaches the command.
    /// </summary>
    private async Task Guard(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            // окно закрыто
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Ошибка в окне «Проверка спецификации»");
            MessageDialog.Error(CommandTitle, "Не удалось выполнить действие", ex.Message);
        }
    }
}

/// <summary>Категория в списке проверки.</summary>
public sealed partial class SpecCheckCategoryItem : ObservableObject
{
    /// <summary>
    /// Called on every check change; the view model passes OnCategoriesChanged so CategoriesText
    /// updates.
    /// </summary>
    private readonly Action _changed;

    public SpecCheckCategoryItem(SpecCheckCategory category, Action changed)
    {
        Category = category;
        _changed = changed;
    }

    public SpecCheckCategory Category { get; }
    public string Name => Category.Name;
    public int Count => Category.Count;

    /// <summary>
    /// Starts checked, so a new check covers every listed category.
    /// </summary>
    [ObservableProperty] private bool _isChecked = true;

    partial void OnIsCheckedChanged(bool value) => _changed();
}
