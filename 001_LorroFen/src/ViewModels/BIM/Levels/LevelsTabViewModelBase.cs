/*
 * Shared logic for a levels tab. It reads the document's levels through the service, checks each
 * table row against those levels and against elevations already planned higher in the table, and
 * turns the rows that are not blocked into change descriptions to apply. Run drives the sequence:
 * revalidate, build changes, apply them, write each row's result, then reload model state, rebind
 * each row's chosen level and revalidate again. The settings object comes from the caller and is
 * saved through the settings service. Each derived tab supplies its own ColumnsKey.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.Levels;
using LorroFen.Services.Common.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace LorroFen.ViewModels.BIM.Levels
{
    /// <summary>
    /// Логика вкладки уровней, общая для "Создания" и "Копирования". Знает только про
    /// модель, набор строк и таблицу перебития.
    /// </summary>
    public abstract partial class LevelsTabViewModelBase : ObservableObject
    {
        protected readonly Document Doc;
        protected readonly ILevelsService Service;
        protected readonly LevelsSettings Settings;
        private readonly ILevelsSettingsService _settingsService;

        protected readonly ILogger Logger = Log.For<LevelsTabViewModelBase>();
        /// <summary>
        /// Replaced on every ReloadModelState. ExistingSnapshots and ExistingOptions are derived
        /// from it, so they only reflect the model as of the last reload.
        /// </summary>
        protected List<LevelInfo> ExistingLevels = new();

        /// <summary>
        /// Each pass (Revalidate, BuildChanges, RestoreSelections) walks Rows in order.
        /// BuildChanges keeps that order, so service results can be matched back to rows by index.
        /// </summary>
        [ObservableProperty] private ObservableCollection<LevelRowViewModel> _rows = new();
        [ObservableProperty] private ObservableCollection<ExistingLevelOption> _existingOptions = new();
        [ObservableProperty] private ObservableCollection<string> _worksetNames = new();
        [ObservableProperty] private bool _isWorkshared;
        [ObservableProperty] private string _statusText = string.Empty;

        /// <summary>
        /// Run and Close return early while this is set. IsNotBusy is raised together with it for
        /// bindings.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        private bool _isBusy;

        protected LevelsTabViewModelBase(Document doc, ILevelsService service,
            ILevelsSettingsService settingsService, LevelsSettings settings)
        {
            Doc = doc;
            Service = service;
            _settingsService = settingsService;
            Settings = settings;
            // Read once here and not refreshed afterwards.
            IsWorkshared = doc.IsWorkshared;
            // Fills ExistingOptions and WorksetNames before any row can bind to them.
            ReloadModelState();
        }

        /// <summary>Ключ словаря hidden-columns настроек — свой у каждой вкладки.</summary>
        public abstract string ColumnsKey { get; }

        public bool IsNotBusy => !IsBusy;

        // ---------------------------------------------------------------- видимость колонок

        public List<string> GetHiddenColumns(string key)
        {
            // Returns the stored list itself when the key exists. A missing key gives a new empty
            // list that is not added to the settings.
            return Settings.HiddenColumns.TryGetValue(key, out List<string> hidden)
                ? hidden
                : new List<string>();
        }

        public void SaveHiddenColumns(string key, IReadOnlyList<string> hidden)
        {
            // ToList stores a copy, so later edits to the caller's list do not reach the settings.
            // Save writes the whole settings object, including other tabs' entries.
            Settings.HiddenColumns[key] = hidden.ToList();
            _settingsService.Save(Settings);
        }

        protected void SaveSettings()
        {
            _settingsService.Save(Settings);
        }

        // ---------------------------------------------------------------- состояние модели

        protected void ReloadModelState()
        {
            ExistingLevels = Service.GetLevels(Doc);

            // The "create new" option is always first, followed by the levels in the order the
            // service returned them.
            ObservableCollection<ExistingLevelOption> options =
                new ObservableCollection<ExistingLevelOption>
                {
                    ExistingLevelOption.CreateNew
                };
            foreach (LevelInfo level in ExistingLevels)
            {
                options.Add(new ExistingLevelOption(level));
            }

            // Whole collections are replaced, not edited. Rows still point at option objects from
            // the old list, which is why Run calls RestoreSelections after a reload.
            ExistingOptions = options;
            WorksetNames = new ObservableCollection<string>(Service.GetUserWorksetNames(Doc));
        }

        /// <summary>Существующие уровни модели как чистые снимки ядра.</summary>
        protected IReadOnlyList<LevelSnapshot> ExistingSnapshots()
        {
            return ExistingLevels
                .Select(l => new LevelSnapshot(l.Id.ToInt(), l.Name, l.ElevationMeters))
                .ToList();
        }

        // ---------------------------------------------------------------- состояние строк

        /// <summary>
        /// Полный проход по строкам: обновляет расцветку и подсказки.
        /// </summary>
        public void Revalidate()
        {
            IReadOnlyList<LevelSnapshot> existing = ExistingSnapshots();
            // Collects the elevations of rows decided as Create earlier in this pass, so the
            // planner can see repeats further down the table.
            List<double> plannedElevations = new();

            foreach (LevelRowViewModel row in Rows)
            {
                // Flags are cleared first, so a row the user has fixed since the last pass becomes
                // unblocked.
                row.IsBlocked = false;
                row.BlockReason = string.Empty;

                // An unreadable elevation is checked before an empty name. A blocked row skips
                // planning, so its elevation is never added to plannedElevations.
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

                // LevelId is null for the "create new" option, so the planner receives null for
                // rows that do not target an existing level.
                ElementId chosenId = row.SelectedExisting.LevelId;
                LevelPlanAction action = LevelPlanner.Decide(
                    row.ElevationMeters,
                    chosenId?.ToInt(),
                    existing,
                    plannedElevations);

                switch (action)
                {
                    case LevelPlanAction.Blocked:
                        // If a model level already sits at this elevation, the message points the
                        // user to select it. Otherwise the block is reported as a repeat within
                        // the table.
                        LevelSnapshot occupier =
                            LevelPlanner.FindByElevation(existing, row.ElevationMeters);
                        Block(row, occupier != null
                            ? $"Отметка {LevelElevationFormat.Format(row.ElevationMeters)} уже занята уровнем «{occupier.Name}» — выберите его в столбце «Уровень из текущей модели»"
                            : $"Отметка {LevelElevationFormat.Format(row.ElevationMeters)} повторяется в таблице");
                        break;
                    case LevelPlanAction.Create:
                        // Only rows that will create a level reserve their elevation. Rows mapped
                        // to an existing level do not.
                        plannedElevations.Add(row.ElevationMeters);
                        SetIdleState(row);
                        break;
                    default:
                        SetIdleState(row);
                        break;
                }
            }

            // HasMismatchedNames is computed on read, so it is announced by hand once the row
            // states have changed.
            OnPropertyChanged(nameof(HasMismatchedNames));
        }

        private static void Block(LevelRowViewModel row, string reason)
        {
            row.IsBlocked = true;
            row.BlockReason = reason;
            // A row that already shows a result from the last run keeps that state and only gets
            // the block flag and reason. It is still left out by BuildChanges.
            if (row.Result.Length == 0)
            {
                row.RowState = LevelRowState.Blocked;
            }
        }

        /// <summary>
        /// Обычное состояние строки без результата: при расхождении имени с уровнем
        /// модели — предупреждение, иначе — ожидание.
        /// </summary>
        private static void SetIdleState(LevelRowViewModel row)
        {
            // Same rule as in Block: the state from a finished run is not overwritten by Pending
            // or Warning.
            if (row.Result.Length > 0)
            {
                return;
            }
            row.RowState = row.NameMismatch ? LevelRowState.Warning : LevelRowState.Pending;
        }

        public bool HasMismatchedNames => Rows.Any(r => r.NameMismatch);

        /// <summary>Строки и описания изменений для применения — пропуская заблокированные.</summary>
        protected (List<LevelRowViewModel> rows, List<LevelApplyChange> changes) BuildChanges()
        {
            List<LevelRowViewModel> rows = new();
            List<LevelApplyChange> changes = new();

            // rows and changes are filled in step, so index i in one matches index i in the other.
            foreach (LevelRowViewModel row in Rows.Where(r => !r.IsBlocked))
            {
                rows.Add(row);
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

        // ---------------------------------------------------------------- запуск

        [RelayCommand]
        private void Run(Window owner)
        {
            // Guards against starting a second run while one is still in progress.
            if (IsBusy)
            {
                return;
            }

            // Blocks are refreshed first, so BuildChanges filters on current data rather than the
            // last pass.
            Revalidate();
            (List<LevelRowViewModel> rows, List<LevelApplyChange> changes) = BuildChanges();

            // An empty table, or every row blocked, ends here without touching the model.
            if (changes.Count == 0)
            {
                StatusText = "Нечего выполнять: все строки пропущены или таблица пуста";
                return;
            }

            IsBusy = true;
            try
            {
                Logger.LogInformation("Создание уровней: строк к обработке {Count}", changes.Count);

                // The results are expected in the same order as changes. ApplyResults pairs them
                // by index.
                List<LevelOperationResult> results = Service.Apply(Doc, changes);

                ApplyResults(rows, results);

                int created = results.Count(r => r.Kind == LevelResultKind.Created);
                int updated = results.Count(r => r.Kind == LevelResultKind.Updated);
                int failed = results.Count(r => r.Kind == LevelResultKind.Error);
                // Counted over all Rows, so blocked rows from the table are reported as skipped.
                int blocked = Rows.Count(r => r.IsBlocked);
                StatusText =
                    $"Создано: {created}, обновлено: {updated}" +
                    (failed > 0 ? $", с ошибкой: {failed}" : string.Empty) +
                    (blocked > 0 ? $", пропущено: {blocked}" : string.Empty);

                // The order matters: the reload brings in newly created levels, RestoreSelections
                // rebinds rows to the new option objects, and Revalidate then plans against the
                // updated model.
                ReloadModelState();
                RestoreSelections();
                Revalidate();
            }
            catch (System.Exception ex)
            {
                // Any exception from the service or the post-processing is logged and shown in the
                // status bar. The finally block still clears IsBusy.
                Logger.LogError(ex, "Сбой при создании уровней");
                StatusText = "Не удалось создать уровни: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        protected static void ApplyResults(IReadOnlyList<LevelRowViewModel> rows,
            IReadOnlyList<LevelOperationResult> results)
        {
            // Stops at the shorter list. With 3 rows and 2 results, the third row keeps its
            // previous state and text.
            for (int i = 0; i < rows.Count && i < results.Count; i++)
            {
                LevelOperationResult result = results[i];
                rows[i].Result = result.Details;
                // Error and any kind not listed here show as an error.
                rows[i].RowState = result.Kind switch
                {
                    LevelResultKind.Created => LevelRowState.Created,
                    LevelResultKind.Updated => LevelRowState.Updated,
                    LevelResultKind.Skipped => LevelRowState.Skipped,
                    LevelResultKind.Warning => LevelRowState.Warning,
                    _ => LevelRowState.Error
                };

                // строка берёт фактическое имя созданного уровня
                if (result.Kind == LevelResultKind.Created
                    && result.LevelId != ElementId.InvalidElementId)
                {
                    // The name is taken only when a level was created and a valid id came back.
                    rows[i].Name = result.Name;
                }
            }
        }

        protected void RestoreSelections()
        {
            foreach (LevelRowViewModel row in Rows)
            {
                // A null id means the row is set to "create new".
                ElementId id = row.SelectedExisting.LevelId;
                if (id == null)
                {
                    // новая строка — уровень модели подбираем по отметке
                    ExistingLevelOption byElevation = ExistingOptions.FirstOrDefault(o =>
                        !o.IsCreateNew
                        && LevelElevationFormat.SameElevation(o.ElevationMeters, row.ElevationMeters));
                    row.SelectedExisting = byElevation ?? ExistingLevelOption.CreateNew;
                }
                else
                {
                    // Rebinds to the option with the same id in the fresh list. If that level no
                    // longer exists, the row falls back to "create new".
                    row.SelectedExisting = ExistingOptions.FirstOrDefault(o => o.LevelId == id)
                        ?? ExistingLevelOption.CreateNew;
                }
            }
        }

        [RelayCommand]
        private void Close(Window owner)
        {
            if (IsBusy)
            {
                return;
            }
            // owner may be null, in which case nothing is closed.
            owner?.Close();
        }
    }
}
