/*
 * A WPF view model for a Revit window that edits per-category rules for writing names and
 * quantities into model parameters. The constructor loads stored settings and a per-category
 * overview of the model. Initialize then turns these into a flat tree of section, category and
 * type rows, and a rule editor opens for the selected row. Every edit sets a dirty flag and clears
 * the preview plans, because those plans no longer match the rules. Revit work goes through
 * RunAsync on the task queue, wrapped in Guard. Preview computes plans, and Write saves the
 * settings, applies those same plans and then previews again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Core.Specification;
using LorroFen.Services;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.GALVODOR.Specification3;
using LorroFen.Views.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LorroFen.ViewModels.GALVODOR.Specification3;

/// <summary>
/// Окно редактирования настроек «Наименования и количества».
/// </summary>
public sealed partial class SpecificationViewModel : ObservableObject
{
    /// <summary>
    /// Tab indexes for SelectedTab; PreviewRun switches to PreviewTab once plans are shown.
    /// </summary>
    public const int RulesTab = 0;
    public const int ReferencesTab = 1;
    public const int PreviewTab = 2;

    /// <summary>
    /// Null when the window is built with the settings-only constructor, so IsFor and SaveIfDirty
    /// check it first.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Null without Revit; every Revit command returns early in that case.
    /// </summary>
    private readonly RevitTaskQueue _revit;
    private readonly INonModeledSettingsService _nmSettings;
    private readonly INonModeledElementsService _placer;
    private readonly ILogger _log = Log.For<SpecificationViewModel>();

    private const string CommandTitle = "Наименование и количество";

    /// <summary>Состояние узлов дерева. Переживает перестройку.</summary>
    private readonly Dictionary<SpecCategory, bool> _expanded = new();
    /// <summary>
    /// Element counts and types per category; Reload replaces it, and TotalText and BuildTree read
    /// it.
    /// </summary>
    private SpecOverview _overview;
    /// <summary>
    /// Set by every edit and cleared only by a successful SaveIfDirty.
    /// </summary>
    private bool _dirty;

    public SpecificationViewModel(
        UIApplication app,
        SpecProfile profile,
        RevitTaskQueue revit,
        INonModeledSettingsService nmSettings,
        INonModeledElementsService placer)
    {
        var uidoc = app.ActiveUIDocument;

        _doc = uidoc.Document;
        _revit = revit;
        _nmSettings = nmSettings;
        _placer = placer;

        // The store returns the settings, where they are kept (project or local) and an optional
        // migration note.
        var loaded = SpecSettingsStore.Load(_doc, profile);

        Settings = loaded.Settings;
        _storage = loaded.Storage;
        MigrationNote = loaded.MigrationNote;
        // A non-null migration note marks the settings dirty, so the next SaveIfDirty writes them
        // back.
        _dirty = loaded.MigrationNote != null;

        // Read before Initialize, which uses the overview to choose expanded nodes and to label
        // the selection scope.
        _overview = SpecModelReader.ReadOverview(uidoc, Settings);

        Initialize();
    }

    /// <summary>Конструктор для разметки окна и проверок, без Revit.</summary>
    public SpecificationViewModel(SpecSettings settings, SpecOverview overview)
    {
        Settings  = settings;
        _overview = overview;

        Initialize();
    }

    /// <summary>
    /// Shared by both constructors. The order matters: expanded states first, then the child view
    /// models and scopes, then the tree, and selection last because it picks from Tree.
    /// </summary>
    private void Initialize()
    {
        // A category expands only when its overview has 1 to 6 types. For example, 4 types expand
        // it, while 0 or 7 do not, and a category missing from the overview yields a null count,
        // which fails the pattern.
        foreach (var rules in Settings.Categories)
        {
            // Узлы с малым числом типов раскрыты сразу — сразу видны правила.
            _expanded[rules.Category] =
                _overview.Categories
                    .FirstOrDefault(o => o.Category == rules.Category)
                    ?.Types.Count is > 0 and <= 6;
        }

        // The preview callback fires selection without awaiting it; Guard inside
        // SelectInModelAsync handles its errors.
        References = new SpecReferencesViewModel(Settings.References, OnReferencesChanged);
        Preview    = new SpecPreviewViewModel(ids => _ = SelectInModelAsync(ids));

        // Three scope options with Project as the default. The third label carries the selection
        // count, which Reload refreshes by replacing index 2.
        Scopes = SpecOptions.Create([
            ("Весь проект", SpecScope.Project, null),
            ("Видимое на виде", SpecScope.ActiveView, null),
            ($"Выбранное ({_overview.SelectionCount})", SpecScope.Selection, null)
        ], SpecScope.Project, s =>
        {
            Scope = s;
            SpecOptions.Mark(Scopes, s);
        });

        BuildTree();

        // A type row is preferred over a category row. With an empty tree the selection stays null
        // and no editor opens.
        SelectedItem = Tree.FirstOrDefault(i => i.IsType) ??
                       Tree.FirstOrDefault(i => i.IsCategory);
    }

    // ------------------------------------------------------------------
    // Свойства
    // ------------------------------------------------------------------

    public SpecSettings Settings { get; }
    public SpecProfile Profile => Settings.Profile;
    public string MigrationNote { get; }

    /// <summary>Заголовок окна зависит от набора категорий.</summary>
    public string WindowTitle => Profile == SpecProfile.Electrical
        ? "[LorroFen] — Наименование и количество: лотки и короба"
        : "[LorroFen] — Наименование и количество";

    /// <summary>
    /// Always false in the settings-only constructor, because _doc is null there.
    /// </summary>
    public bool IsFor(Document doc) => _doc != null && doc.Equals(_doc);

    public bool IsNotBusy => !IsBusy;

    public ObservableCollection<SpecTreeItem> Tree { get; } = [];
    public SpecReferencesViewModel References { get; private set; }
    public SpecPreviewViewModel Preview { get; private set; }
    public ObservableCollection<SpecOption<SpecScope>> Scopes { get; private set; }

    /// <summary>Открытая вкладка.</summary>
    [ObservableProperty] private int _selectedTab;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool _isBusy;
    [ObservableProperty] private string _busyText = string.Empty;

    /// <summary>Выбранный в дереве узел.</summary>
    [ObservableProperty] private SpecTreeItem? _selectedItem;

    /// <summary>Открытый редактор правил.</summary>
    [ObservableProperty] private SpecRuleEditor? _editor;

    /// <summary>Смена узла: категорию раскрыть/свернуть перестраивает дерево — нужно сохранить узел.</summary>
    private bool _keepEditor;

    /// <summary>
    /// Runs on every selection change, including the reselection that BuildTree makes after a
    /// rebuild.
    /// </summary>
    partial void OnSelectedItemChanged(SpecTreeItem? oldValue, SpecTreeItem? newValue)
    {
        // Заголовки разделов не выделяются в дереве.
        if (newValue is { IsSection: true })
        {
            // The revert is posted to the dispatcher instead of assigned directly, so it happens
            // after the current change notification completes.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => SelectedItem = oldValue));

            return;
        }

        // BuildTree sets this while reselecting the same node, so the open editor and its state
        // survive the rebuild.
        if (_keepEditor)
        {
            return;
        }

        // Rows without rules, such as section headers, get no editor. Any other change builds a
        // new editor for the new row.
        Editor = newValue?.Rules == null
            ? null
            : new SpecRuleEditor(Settings, newValue, OnRuleChanged);
    }

    /// <summary>Область расчёта.</summary>
    [ObservableProperty] private SpecScope _scope;

    /// <summary>Где хранятся настройки.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(StorageText), nameof(IsProjectStorage), nameof(IsLocalStorage))]
    private SpecStorage _storage;

    /// <summary>
    /// Counts only enabled categories. For example, enabled 120 and 30 with a disabled 50 gives
    /// "150 элем.".
    /// </summary>
    public string TotalText =>
        $"{_overview.Categories
            .Where(c => Settings.Get(c.Category)?.Enabled == true)
            .Sum(c => c.Count):N0} элем.";

    // ------------------------------------------------------------------
    // Дерево
    // ------------------------------------------------------------------

    private void BuildTree()
    {
        // The selection is captured as keys before the rows are recreated, because the old row
        // objects are discarded.
        var selectedCategory = SelectedItem?.Rules?.Category;
        var selectedType = SelectedItem?.Type?.Key;

        Tree.Clear();

        // A header is added whenever the discipline differs from the previous category. A
        // discipline whose categories are not adjacent in Settings therefore gets more than one
        // header.
        SpecDiscipline? section = null;

        foreach (var rules in Settings.Categories)
        {
            // A category absent from the overview gets an empty overview, so it still appears with
            // no type rows.
            var overview = _overview.Categories.FirstOrDefault(o => o.Category == rules.Category)
                           ?? new CategoryOverview { Category = rules.Category };

            var discipline = SpecCategories.Discipline(rules.Category);

            if (discipline != section)
            {
                section = discipline;

                Tree.Add(SpecTreeItem.Section(discipline switch
                {
                    SpecDiscipline.Plumbing => "ТРУБОПРОВОДЫ",
                    SpecDiscipline.Mechanical => "ВОЗДУХОВОДЫ",
                    _ => "ЛОТКИ И КОРОБА"
                }));
            }

            // A category with no stored state is shown collapsed.
            var expanded = _expanded.TryGetValue(rules.Category, out var open) && open;

            Tree.Add(SpecTreeItem.ForCategory(rules, overview, expanded, ToggleCategory, OnCategoryToggled));

            // Type rows are listed right after their category row, and only while it is expanded.
            if (expanded)
            {
                foreach (var type in overview.Types)
                {
                    Tree.Add(SpecTreeItem.ForType(rules, overview, type));
                }
            }
        }

        if (selectedCategory.HasValue)
        {
            // Finds the same type row first. If that category is now collapsed, it falls back to
            // the category row.
            var item = Tree.FirstOrDefault(i => i.Rules?.Category == selectedCategory && i.Type?.Key == selectedType)
                       ?? Tree.FirstOrDefault(i => i.IsCategory && i.Rules?.Category == selectedCategory);

            if (item != null)
            {
                // Тот же узел после перестройки — редактор остаётся прежним.
                _keepEditor = item.Type?.Key == selectedType;
                // The editor is kept only when the type key matches, including the case where a
                // category row stays a category row. A fall back from a type to its category opens
                // a new editor.
                SelectedItem = item;
                // Reset right away, so later user selections build editors again.
                _keepEditor = false;
            }
        }

        // Raised after each rebuild because the counts or enabled states may have changed.
        OnPropertyChanged(nameof(TotalText));
    }

    /// <summary>
    /// Flips the stored state from the row's current state, then rebuilds. Only category rows have
    /// rules, so other rows do nothing.
    /// </summary>
    private void ToggleCategory(SpecTreeItem item)
    {
        if (item.Rules == null)
        {
            return;
        }

        _expanded[item.Rules.Category] = !item.IsExpanded;
        BuildTree();
    }

    /// <summary>
    /// Called by a category row's toggle. It refreshes all rows, drops the stale preview plans and
    /// rebuilds any open editor over the changed settings.
    /// </summary>
    private void OnCategoryToggled()
    {
        _dirty = true;

        foreach (var item in Tree)
        {
            item.Refresh();
        }

        OnPropertyChanged(nameof(TotalText));
        Preview.Show([]);
        OnPropertyChanged(nameof(WriteText));

        if (Editor != null && SelectedItem != null)
        {
            Editor = new SpecRuleEditor(Settings, SelectedItem, OnRuleChanged);
        }
    }

    /// <summary>
    /// Marks the settings dirty and refreshes all rows. Unlike a references change, it also clears
    /// the last write summary.
    /// </summary>
    private void OnRuleChanged()
    {
        _dirty = true;

        foreach (var item in Tree)
        {
            item.Refresh();
        }

        Preview.ResultText = string.Empty;
        Preview.Show([]);
        OnPropertyChanged(nameof(WriteText));
    }

    /// <summary>
    /// Reference edits affect the examples shown in the editor, so those are refreshed in place
    /// without rebuilding the editor.
    /// </summary>
    private void OnReferencesChanged()
    {
        _dirty = true;
        Preview.Show([]);
        OnPropertyChanged(nameof(WriteText));
        Editor?.RefreshExamples();
    }

    /// <summary>Подпись кнопки записи — сразу показывает число изменений.</summary>
    public string WriteText => Preview.HasPlans
        ? $"Записать изменения: {Preview.ChangeCount:N0}"
        : "Записать";

    /// <summary>Параметр наименования в модели. Изменение обновляет окно.</summary>
    public string TargetNameParameter
    {
        get => Settings.TargetNameParameter;
        set
        {
            // Null, blank or unchanged input is ignored, so it neither dirties the settings nor
            // clears the preview.
            var value2 = (value ?? string.Empty).Trim();

            if (value2.Length == 0 || value2 == Settings.TargetNameParameter)
            {
                return;
            }

            Settings.TargetNameParameter = value2;
            TargetsChanged();
        }
    }

    /// <summary>Параметр количества в модели.</summary>
    public string TargetQuantityParameter
    {
        get => Settings.TargetQuantityParameter;
        set
        {
            var value2 = (value ?? string.Empty).Trim();

            if (value2.Length == 0 || value2 == Settings.TargetQuantityParameter)
            {
                return;
            }

            Settings.TargetQuantityParameter = value2;
            TargetsChanged();
        }
    }

    /// <summary>
    /// Both properties are raised because either one may have changed. An editor is rebuilt for any
    /// selected row so that it shows the new targets.
    /// </summary>
    private void TargetsChanged()
    {
        _dirty = true;
        OnPropertyChanged(nameof(TargetNameParameter));
        OnPropertyChanged(nameof(TargetQuantityParameter));

        Preview.Show([]);
        OnPropertyChanged(nameof(WriteText));

        if (SelectedItem != null)
        {
            Editor = new SpecRuleEditor(Settings, SelectedItem, OnRuleChanged);
        }
    }

    public string StorageText => Storage == SpecStorage.Project
        ? "Настройки: в проекте"
        : "Настройки: на компьютере";

    public bool IsProjectStorage => Storage == SpecStorage.Project;
    public bool IsLocalStorage => Storage == SpecStorage.Local;

    /// <summary>
    /// Called inside queued Revit work, before preview and write, so the stored settings match the
    /// rules being used. Without a document it does nothing.
    /// </summary>
    internal void SaveIfDirty()
    {
        if (!_dirty || _doc == null)
        {
            return;
        }

        SpecSettingsStore.Save(_doc, Settings, Storage);
        _dirty = false;
    }

    /// <summary>Были ли изменения после последнего сохранения.</summary>
    public bool IsDirty => _dirty;

    // ------------------------------------------------------------------
    // Выполнение операций
    // ------------------------------------------------------------------

    private async Task<T> RunAsync<T>(string busyText, Func<UIApplication, T> work)
    {
        // Busy state is set before the yield, so the busy text can render before the queued work
        // starts.
        IsBusy = true;
        BusyText = busyText;

        try
        {
            // The yield at ContextIdle lets pending UI updates run before the wait cursor appears
            // and the work is queued.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);

            Mouse.OverrideCursor = Cursors.Wait;

            return await _revit!.RunAsync(work);
        }
        finally
        {
            // Cursor and busy state are restored even when the work throws; the exception then
            // reaches Guard.
            Mouse.OverrideCursor = null;
            BusyText = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Swallows cancellation silently, while other errors are logged and shown; nothing is rethrown
    /// to the command.
    /// </summary>
    private async Task Guard(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            // отменено пользователем
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Ошибка в окне «Наименование и количество»");

            MessageDialog.Error(CommandTitle, "Не удалось выполнить действие", ex.Message);
        }
    }

    [RelayCommand]
    private void StoreInProject()
    {
        // Marks dirty so the next save writes to the new location.
        Storage = SpecStorage.Project;
        _dirty = true;
    }

    [RelayCommand]
    private void StoreLocally()
    {
        Storage = SpecStorage.Local;
        _dirty = true;
    }

    [RelayCommand]
    private void SaveTemplate() => Try("Шаблон не сохранён", () =>
    {
        // Failures here and in the other file operations go through Try, which logs and shows
        // them.
        SpecSettingsStore.SaveTemplate(Settings);

        MessageDialog.Info(CommandTitle, "Шаблон сохранён",
            "Эти настройки будут у проектов, где нет своих настроек «Наименования и количества».");
    });

    [RelayCommand]
    private void ResetToTemplate() => Try("Не удалось загрузить шаблон", () => Replace(SpecSettingsStore.LoadTemplate(Profile)));

    /// <summary>
    /// Unlike the template and file variants, this reset is not wrapped in Try.
    /// </summary>
    [RelayCommand]
    private void ResetToDefaults() => Replace(SpecSettings.CreateDefault(Profile));

    [RelayCommand]
    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Настройки LorroFen (*.json)|*.json",
            FileName = Profile == SpecProfile.Electrical
                ? "Наименование и количество (лотки).json"
                : "Наименование и количество.json"
        };

        // Cancelling the dialog leaves everything unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Try("Не удалось сохранить файл", () => SpecSettingsStore.Export(Settings, dialog.FileName));
    }

    [RelayCommand]
    private void Import()
    {
        var dialog = new OpenFileDialog { Filter = "Настройки LorroFen (*.json)|*.json" };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Try("Не удалось загрузить файл", () => Replace(SpecSettingsStore.Import(dialog.FileName, Profile)));
    }

    /// <summary>
    /// Swaps the lists into the existing Settings object, so the tree, preview and editors that
    /// hold Settings see the new rules.
    /// </summary>
    private void Replace(SpecSettings source)
    {
        // Модель одна: подменяются сами правила, без копирования полей.
        Settings.Categories = source.Categories;
        Settings.References = source.References;
        // Recreated because the old references view model is bound to the replaced list.
        References = new SpecReferencesViewModel(Settings.References, OnReferencesChanged);
        OnPropertyChanged(nameof(References));

        // Plans computed for the replaced rules are dropped.
        Preview.ResultText = string.Empty;
        Preview.Show([]);
        OnPropertyChanged(nameof(WriteText));

        _dirty = true;

        // Rebuilt after the swap, so the rows reflect the new categories. The editor is then
        // recreated because the old one holds the old rules.
        BuildTree();

        if (SelectedItem != null)
        {
            Editor = new SpecRuleEditor(Settings, SelectedItem, OnRuleChanged);
        }
    }

    /// <summary>
    /// A synchronous counterpart of Guard for actions that do not touch the Revit queue.
    /// </summary>
    private void Try(string title, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Ошибка в окне «Наименование и количество»");

            MessageDialog.Error(CommandTitle, title, ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Операции с Revit
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task PreviewRun() => await Guard(async () =>
    {
        if (_revit == null)
        {
            return;
        }

        // Scope is read on the UI thread before the work is queued.
        var scope = Scope;

        var plans = await RunAsync("Чтение модели и расчёт…", app =>
        {
            SaveIfDirty();

            var uidoc = app.ActiveUIDocument;

            // The active document may have changed since the window opened, and reading another
            // model would mix results.
            if (uidoc == null || !IsFor(uidoc.Document))
            {
                throw new InvalidOperationException("Модель окна сейчас не активна. Перейдите в неё и повторите.");
            }

            var snapshots = SpecModelReader.ReadSnapshots(
                uidoc, Settings, scope, _nmSettings.LoadSettings(_doc));

            return SpecPlanner.Plan(Settings, snapshots);
        });

        Preview.ResultText = string.Empty;
        Preview.Show(plans);
        OnPropertyChanged(nameof(WriteText));

        // Shows the results right after they are computed.
        SelectedTab = SpecificationViewModel.PreviewTab;
    });

    [RelayCommand]
    private async Task Write() => await Guard(async () =>
    {
        if (_revit == null)
        {
            return;
        }

        if (!Preview.HasPlans)
        {
            // Записывать из непроверенного расчёта нельзя.
            await PreviewRun();

            // Stops when the fresh preview has nothing to change, so an empty write is never run.
            if (!Preview.HasPlans || Preview.ChangeCount == 0)
            {
                return;
            }
        }

        // Write uses the exact plans that were shown, not a new calculation.
        var plans = Preview.Plans;
        var nm = _nmSettings.LoadSettings(_doc);

        var result = await RunAsync(
            $"Запись: {Preview.ChangeCount:N0} элем.…",
            app =>
            {
                // Настройки окна пишутся в модель непосредственно перед записью.
                SaveIfDirty();

                return SpecWriter.Write(_doc!, Settings, plans, nm, _placer!);
            });

        // For example, Written 10 and Unchanged 5 give "Записано: 10. Без изменений: 5.".
        var text = $"Записано: {result.Written:N0}. " +
                   $"Без изменений: {result.Unchanged:N0}.";

        if (result.ExtrasCreated + result.ExtrasUpdated + result.ExtrasDeleted > 0)
        {
            text += $" Доп. позиции: создано {result.ExtrasCreated}, обновлено {result.ExtrasUpdated}, удалено {result.ExtrasDeleted}.";
        }

        // Skipped counts are grouped by reason, and their total is reported here.
        var skipped = result.Skipped.Values.Sum();

        if (skipped > 0)
        {
            text += $" Пропущено: {skipped:N0} — см. «Проблемы».";
        }

        // После записи — повторный расчёт: он показывает, что осталось.
        await PreviewRun();
        // Set after PreviewRun, which clears ResultText itself, so the summary stays visible.
        Preview.ResultText = text;

        if (result.Skipped.Count > 0)
        {
            // Reasons are listed with the largest count first.
            var detail = string.Join("\n",
                result.Skipped.OrderByDescending(p => p.Value)
                    .Select(p => $"• {p.Key} — {p.Value:N0}"));

            MessageDialog.Info(CommandTitle, "Не всё записано", detail);
        }
    });

    [RelayCommand]
    private async Task Reload() => await Guard(async () =>
    {
        if (_revit == null)
        {
            return;
        }

        // The new overview replaces the old one before the tree and the scope labels are rebuilt.
        _overview = await RunAsync("Чтение модели…", app =>
        {
            var uidoc = app.ActiveUIDocument;

            if (uidoc == null || !IsFor(uidoc.Document))
            {
                throw new InvalidOperationException("Модель окна сейчас не активна. Перейдите в неё и повторите.");
            }

            return SpecModelReader.ReadOverview(uidoc, Settings);
        });

        // Подпись с числом выбранных обновляется.
        Scopes[2] = new SpecOption<SpecScope>(
            $"Выбранное ({_overview.SelectionCount})",
            SpecScope.Selection,
            s => { Scope = s; SpecOptions.Mark(Scopes, s); },
            null);

        // The mark is reapplied because the replaced option starts without the current scope
        // marked.
        SpecOptions.Mark(Scopes, Scope);

        BuildTree();

        if (SelectedItem != null)
        {
            Editor = new SpecRuleEditor(Settings, SelectedItem, OnRuleChanged);
        }
    });

    internal Task SelectInModelAsync(IReadOnlyCollection<long> ids) => Guard(async () =>
    {
        // An empty id list does nothing, so no Revit work is queued.
        if (_revit == null || ids.Count == 0)
        {
            return;
        }

        var found = await RunAsync("Выделение в модели…", (UIApplication app) =>
        {
            var uidoc = app.ActiveUIDocument;

            if (uidoc == null || !IsFor(uidoc.Document))
            {
                return false;
            }

            // Ids of elements that no longer exist are dropped before selecting.
            var elementIds = ids
                .Select(SpecWriter.MakeId)
                .Where(id => uidoc.Document.GetElement(id) != null)
                .ToList();

            // Runs even with an empty list, which clears the current selection.
            uidoc.Selection.SetElementIds(elementIds);

            // Камера по элементам: иначе выделенное может оказаться вне видимой области.
            if (elementIds.Count > 0)
            {
                uidoc.ShowElements(elementIds);
            }

            return true;
        });

        // False only when the window's model is not active; other failures go through Guard.
        if (!found)
        {
            MessageDialog.Info(CommandTitle, "Модель окна сейчас не активна",
                "Перейдите в неё и повторите выделение.");
        }
    });
}
