/*
 * Drives the levels table for a tab: it loads existing levels and workset names from the Revit
 * document, revalidates every row to block bad or conflicting ones, and on Run turns unblocked
 * rows into changes for the service and maps the results back onto rows by position. The call
 * order in Run matters: Revalidate sets IsBlocked, which BuildChanges filters on, and
 * RestoreSelections must follow ReloadModelState because rows still point at the old option
 * objects. ExistingLevels and the Settings object are shared state, and Settings is saved through
 * the settings service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using LorroFen.Core.Extensions;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.Levels;
using LorroFen.Services.Common.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.DB;

namespace LorroFen.ViewModels.BIM.Levels;

/// <summary>
/// Логика вкладки «Уровни»: построение таблицы, проверка, выполнение.
/// </summary>
/// <remarks>
/// Общая часть для вкладок создания и копирования.
/// </remarks>
public abstract partial class LevelsTabViewModelBase : ObservableObject
{
    protected readonly ILogger Logger = Log.For<LevelsTabViewModelBase>();
    protected readonly Document Doc;
    protected readonly ILevelsService Service;
    private readonly ILevelsSettingsService _settingsService;
    /// <summary>
    /// The settings instance is kept as passed in and is not copied, so every write through
    /// SaveHiddenColumns or SaveSettings persists this same object.
    /// </summary>
    protected readonly LevelsSettings Settings;
    /// <summary>
    /// Starts empty so ExistingSnapshots works before the first load; ReloadModelState replaces it.
    /// </summary>
    protected IReadOnlyList<LevelInfo> ExistingLevels = new List<LevelInfo>();

    protected LevelsTabViewModelBase(Document doc, ILevelsService service,
        ILevelsSettingsService settingsService, LevelsSettings settings)
    {
        Doc = doc;
        Service = service;
        _settingsService = settingsService;
        Settings = settings;
        IsWorkshared = doc.IsWorkshared;
        // Loading here fills ExistingOptions and WorksetNames before any rows are bound.
        ReloadModelState();
    }

    #region Свойства

    [ObservableProperty]
    private ObservableCollection<LevelRowViewModel> rows = new();

    [ObservableProperty]
    private ObservableCollection<ExistingLevelOption> existingOptions = new();

    /// <summary>Рабочие наборы модели.</summary>
    [ObservableProperty]
    private ObservableCollection<string> worksetNames = new();

    [ObservableProperty]
    private bool isWorkshared;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>Обратная к <see cref="IsBusy"/> — для привязки IsEnabled в XAML.</summary>
    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// IsNotBusy is computed and raises no notification of its own, so it is raised whenever IsBusy
    /// changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsNotBusy));

    #endregion

    #region Скрытые столбцы (#9)

    /// <summary>Сохранённый набор скрытых столбцов вкладки (имена столбцов).</summary>
    public List<string> GetHiddenColumns(string key)
        => Settings.HiddenColumns.TryGetValue(key, out List<string>? hidden) ? hidden : new List<string>();

    /// <summary>
    /// Stores a copy of the list under the key, then saves the whole settings object at once.
    /// </summary>
    public void SaveHiddenColumns(string key, IReadOnlyList<string> hidden)
    {
        Settings.HiddenColumns[key] = hidden.ToList();
        _settingsService.Save(Settings);
    }

    protected void SaveSettings() => _settingsService.Save(Settings);

    #endregion

    #region Загрузка модели

    /// <summary>
    /// Перечитать уровни и рабочие наборы из документа и обновить списки выбора.
    /// </summary>
    protected void ReloadModelState()
    {
        // New collections are assigned rather than cleared, so bindings see the change through the
        // property setter.
        ExistingLevels = Service.GetLevels(Doc);

        // The create-new option is always first, followed by one option per level in the order the
        // service returns them.
        var options = new ObservableCollection<ExistingLevelOption>
        {
            ExistingLevelOption.CreateNew
        };
        foreach (LevelInfo level in ExistingLevels)
            options.Add(new ExistingLevelOption(level));

        ExistingOptions = options;
        WorksetNames = new ObservableCollection<string>(Service.GetUserWorksetNames(Doc));
    }

    /// <summary>Существующие уровни в чистом представлении для проверки и разбора.</summary>
    protected IReadOnlyList<LevelSnapshot> ExistingSnapshots()
        => ExistingLevels.Select(l => new LevelSnapshot(l.Id.ToInt(), l.Name, l.ElevationMeters)).ToList();

    #endregion

    #region Проверка

    /// <summary>
    /// Пересчитать состояние всех строк: правила предварительной проверки
    /// и выбор действия каждой строки независимо от остальных.
    /// </summary>
    public void Revalidate()
    {
        IReadOnlyList<LevelSnapshot> existing = ExistingSnapshots();
        // Collects the elevations of earlier rows already planned for creation, so the planner can
        // judge later rows against them; row order therefore affects which row is blocked.
        var plannedCreated = new List<double>();

        foreach (LevelRowViewModel row in Rows)
        {
            // Flags are reset on every pass so that a row that was fixed stops being blocked.
            row.IsBlocked = false;
            row.BlockReason = string.Empty;

            // The first failing check wins. Rows with a bad elevation or an empty name never reach
            // the planner and add nothing to plannedCreated.
            if (row.IsElevationInvalid)
            {
                Block(row, "Отметка не распознана — ожидается число в метрах, например +3.000");
                continue;
            }
            if (string.IsNullOrWhiteSpace(row.Name))
            {
                Block(row, "Не задано имя уровня");
                continue;
            }

            // Null when the create-new option is selected, because that option has no LevelId.
            var chosenId = row.SelectedExisting.LevelId?.ToInt();
            LevelPlanAction action = LevelPlanner.Decide(row.ElevationMeters, chosenId, existing, plannedCreated);

            switch (action)
            {
                case LevelPlanAction.Blocked:
                    // Picks the message: if a model level already sits at this elevation, the user
                    // is told to select it; otherwise the elevation must repeat within the table.
                    LevelSnapshot? byElevation = LevelPlanner.FindByElevation(existing, row.ElevationMeters);
                    Block(row, byElevation is not null
                        ? $"Отметка {LevelElevationFormat.Format(row.ElevationMeters)} уже занята уровнем «{byElevation.Name}» — выберите его в столбце «Уровень из текущей модели»"
                        : $"Отметка {LevelElevationFormat.Format(row.ElevationMeters)} повторяется в таблице");
                    break;
                case LevelPlanAction.Create:
                    // Only created rows are recorded, so a reused level never counts as a planned
                    // duplicate.
                    plannedCreated.Add(row.ElevationMeters);
                    SetIdleState(row);
                    break;
                default: // Reuse — уровень уже есть: имя и отметку трогать нельзя
                    SetIdleState(row);
                    break;
            }
        }

        // HasMismatchedNames is computed, so it is raised once after all rows are updated.
        OnPropertyChanged(nameof(HasMismatchedNames));
    }

    private static void Block(LevelRowViewModel row, string reason)
    {
        row.IsBlocked = true;
        row.BlockReason = reason;
        // A row that still shows a previous run result keeps that state; only the block flag and
        // reason change.
        if (row.Result.Length == 0)
            row.RowState = LevelRowState.Blocked;
    }

    /// <summary>Покой: предупреждение о расхождении имени либо обычное состояние.</summary>
    private static void SetIdleState(LevelRowViewModel row)
    {
        if (row.Result.Length > 0)
            return; // итог прошлого выполнения не затираем
        row.RowState = row.NameMismatch ? LevelRowState.Warning : LevelRowState.Ready;
    }

    /// <summary>Хотя бы у одной строки выбранный уровень называется иначе.</summary>
    public bool HasMismatchedNames => Rows.Any(r => r.NameMismatch);

    #endregion

    #region Выполнение

    /// <summary>Готовые строки таблицы и соответствующие им изменения.</summary>
    protected (List<LevelRowViewModel> Rows, List<LevelApplyChange> Changes) BuildChanges()
    {
        var rows = new List<LevelRowViewModel>();
        var changes = new List<LevelApplyChange>();

        // The rows and changes lists are parallel by index, which ApplyResults relies on.
        foreach (LevelRowViewModel row in Rows.Where(r => !r.IsBlocked))
        {
            rows.Add(row);
            // Every change is built with RenameExisting false.
            changes.Add(new LevelApplyChange
            {
                ExistingLevelId = row.SelectedExisting.LevelId,
                Name = row.Name,
                ElevationMeters = row.ElevationMeters,
                IsBuildingStory = row.IsBuildingStory,
                WorksetName = row.SelectedWorkset,
                Pinned = row.IsPinned,
                RenameExisting = false
            });
        }
        return (rows, changes);
    }

    [RelayCommand]
    private void Run(Window? owner)
    {
        // Guards against re-entry while an apply is running.
        if (IsBusy)
            return;

        // Revalidating first makes edits made since the last check decide which rows are blocked.
        Revalidate();

        (List<LevelRowViewModel> rows, List<LevelApplyChange> changes) = BuildChanges();
        // For example, if every row is blocked, the status says so, the service is not called, and
        // IsBusy never turns on.
        if (changes.Count is 0)
        {
            StatusText = "Нечего выполнять: все строки пропущены или таблица пуста";
            return;
        }

        IsBusy = true;
        try
        {
            Logger.LogInformation("Создание уровней: строк к обработке {Count}", changes.Count);
            IReadOnlyList<LevelOperationResult> results = Service.Apply(Doc, changes);

            ApplyResults(rows, results);

            int created = results.Count(r => r.Kind is LevelResultKind.Created);
            int updated = results.Count(r => r.Kind is LevelResultKind.Updated);
            int errors = results.Count(r => r.Kind is LevelResultKind.Error);
            // Skipped counts blocked rows in the whole table, not results of kind Skipped. With 5
            // rows, 2 blocked and results of 2 Created and 1 Error, the status reads created 2,
            // updated 0, errors 1, skipped 2.
            int skipped = Rows.Count(r => r.IsBlocked);

            StatusText = $"Создано: {created}, обновлено: {updated}" +
                         (errors > 0 ? $", с ошибкой: {errors}" : string.Empty) +
                         (skipped > 0 ? $", пропущено: {skipped}" : string.Empty);

            // New levels become options, rows are pointed at the fresh option objects, and the
            // rows are then checked against the new model state.
            ReloadModelState();
            RestoreSelections();
            Revalidate();
        }
        catch (Exception ex)
        {
            // On failure the rows are left unchanged and only the status shows the message; the
            // finally block still clears IsBusy.
            Logger.LogError(ex, "Сбой при создании уровней");
            StatusText = $"Не удалось создать уровни: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Перенести итоговые состояния в строки, совпадающие по позиции.</summary>
    protected static void ApplyResults(IReadOnlyList<LevelRowViewModel> rows,
        IReadOnlyList<LevelOperationResult> results)
    {
        // Pairs items by index up to the shorter list, so any extra rows or results are left
        // untouched.
        for (int i = 0; i < rows.Count && i < results.Count; i++)
        {
            LevelOperationResult result = results[i];
            rows[i].Result = result.Details;
            // Any kind not listed, Error included, maps to the Error state.
            rows[i].RowState = result.Kind switch
            {
                LevelResultKind.Created => LevelRowState.Created,
                LevelResultKind.Updated => LevelRowState.Updated,
                LevelResultKind.Skipped => LevelRowState.Skipped,
                LevelResultKind.Warning => LevelRowState.Warning,
                _ => LevelRowState.Error
            };
            // Only a successful creation with a valid id overwrites the row name, using the name
            // the service returns.
            if (result.Kind is LevelResultKind.Created && result.LevelId != ElementId.InvalidElementId)
                rows[i].Name = result.Name;
        }
    }

    /// <summary>После перезагрузки модели вернуть выбранные уровни по id.</summary>
    protected void RestoreSelections()
    {
        foreach (LevelRowViewModel row in Rows)
        {
            ElementId? id = row.SelectedExisting.LevelId;
            if (id is null)
            {
                // A create-new row now matches a model level at the same elevation. For example, a
                // row at +3.000 that was just created selects the new level, so a second run
                // reuses it.
                ExistingLevelOption? byElevation = ExistingOptions.FirstOrDefault(o =>
                    !o.IsCreateNew && LevelElevationFormat.SameElevation(o.ElevationMeters, row.ElevationMeters));
                row.SelectedExisting = byElevation ?? ExistingLevelOption.CreateNew;
            }
            else
            {
                // Looks up the fresh option by id; if the level is no longer in the model, the row
                // falls back to create-new.
                row.SelectedExisting = ExistingOptions.FirstOrDefault(o => o.LevelId == id)
                                       ?? ExistingLevelOption.CreateNew;
            }
        }
    }

    #endregion

    [RelayCommand]
    private void Close(Window? owner)
    {
        // The window will not close while an apply is running.
        if (IsBusy)
            return;
        owner?.Close();
    }
}
