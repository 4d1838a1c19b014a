/*
 * Backs the space manager window, which creates spaces from the rooms of the host model or of a
 * link and deletes spaces level by level. The constructor reads the document directly. Later
 * changes go through `_queue.RunAsync`, whose delegate calls the service and then re-reads both
 * snapshots through ReadSpaces and ReadRooms. The snapshots `_rooms` and `_spaces` feed only
 * in-memory work: PlanSelected runs SpacePlanner over the checked levels, RebuildPreview turns the
 * plans into preview rows and a summary, and RefreshDeletion counts what SpaceDeletionFilter would
 * pick. The `_loading` flag holds these rebuilds back while the constructor fills in state, so
 * each runs once at its end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.SpaceManager;
using LorroFen.Services.Common;
using LorroFen.Services.HeatLoss.SpaceManager;

namespace LorroFen.ViewModels.SpaceManager
{
    /// <summary>
    /// Окно «Менеджер пространств»: пространства из помещений текущей модели или связи по
    /// правилам (номер, имя, параметры — по шаблонам) и удаление пространств по уровням.
    /// Модель читается и меняется только через очередь задач Revit и сервис.
    /// </summary>
    public partial class SpaceManagerViewModel : ObservableObject
    {
        /// <summary>Уровни считаются одинаковыми при разнице отметок меньше 0.1 фута.</summary>
        private const double LevelTolerance = 0.1;

        private readonly ISpaceManagerService _service;
        private readonly RevitTaskQueue _queue;
        private readonly ISpaceManagerSettingsService _settingsService;
        private readonly SpaceManagerSettings _settings;
        private readonly Document _document;
        /// <summary>
        /// Room snapshot from the last ReadRooms. It stays null until a source is read, and while
        /// it is null PlanSelected returns an empty list.
        /// </summary>
        private SourceRoomsData _rooms;
        /// <summary>
        /// Space snapshot of the host document. While it is null SelectedForDeletion returns
        /// nothing.
        /// </summary>
        private SpacesData _spaces;
        /// <summary>
        /// Host space levels sorted by elevation. They serve as the target options of every level
        /// row, so they must be filled before ReadRooms builds those rows.
        /// </summary>
        private IReadOnlyList<LevelOption> _targetLevels = Array.Empty<LevelOption>();
        /// <summary>
        /// While true, RebuildPreview and RefreshDeletion return at once, so property hooks fired
        /// during construction do no work.
        /// </summary>
        private bool _loading;

        public SpaceManagerViewModel(UIApplication application, ISpaceManagerService service,
            RevitTaskQueue queue, ISpaceManagerSettingsService settingsService)
        {
            _service = service;
            _queue = queue;
            _settingsService = settingsService;
            // A null result from Load falls back to default settings.
            _settings = settingsService.Load() ?? new SpaceManagerSettings();
            // The constructor runs inside the command, in the Revit API context, so the first read
            // goes straight to the document.
            _document = application.ActiveUIDocument.Document;

            _loading = true;
            // Backing fields are assigned directly here, so the generated On…Changed hooks do not
            // run for these restored values.
            _tabIndex = _settings.TabIndex;
            _numberParameter = _settings.NumberParameter;
            _nameParameter = _settings.NameParameter;
            _rulesPreviewWidth = _settings.RulesPreviewWidth;
            _rulesLevelsHeight = _settings.RulesLevelsHeight;
            // A saved mode that matches no option falls back to the first option.
            _existingMode = SpaceManagerOptions.ExistingModes.FirstOrDefault(o => o.Value == _settings.ExistingMode)
                            ?? SpaceManagerOptions.ExistingModes[0];
            // DeletionModes is an instance property with an initializer, so it is already filled
            // when the constructor body runs.
            _deletionMode = DeletionModes.FirstOrDefault(o => o.Value == _settings.DeletionMode) ?? DeletionModes[0];
            var condition = _settings.DeletionCondition ?? new RuleCondition();
            _conditionParameter = condition.ParameterName;
            _conditionOperator = SpaceManagerOptions.Operator(condition.Operator);
            _conditionValue = condition.Value;

            // With no saved current rule set, the editor starts with one rule built from the saved
            // number and name parameters.
            var rules = _settings.CurrentRules ?? new SpaceRuleSet
            {
                Name = "Обычный",
                Rules = { SpaceRule.FromParameters(_settings.NumberParameter, _settings.NameParameter) },
            };
            LoadRules(rules);
            // Built-in presets come first, then the sets the user saved in settings.
            foreach (var set in SpaceRulePresets.All().Concat(_settings.RuleSets))
                RuleSets.Add(set);

            foreach (var model in _service.GetSourceModels(_document))
                SourceModels.Add(model);
            // Spaces are read before rooms because ReadRooms matches each room level to a target
            // level from `_targetLevels`.
            ReadSpaces(_document);
            // Setting the field skips OnSelectedSourceChanged, so rooms are read once, on the next
            // line. With no source models nothing is read, and the preview stays empty.
            _selectedSource = SourceModels.FirstOrDefault();
            if (_selectedSource != null) ReadRooms(_document, _selectedSource.LinkInstanceId);
            _loading = false;
            // This is the single rebuild of the preview and deletion counts after all state is in
            // place.
            RebuildPreview();
            RefreshDeletion();
        }

        // ── Общее ─────────────────────────────────────────────────────────

        public bool IsFor(Document document) => ReferenceEquals(_document, document);

        /// <summary>
        /// TabIndex and the two layout sizes are round-tripped through settings in the constructor
        /// and SaveSettings.
        /// </summary>
        [ObservableProperty] private int _tabIndex;
        [ObservableProperty] private string _status = string.Empty;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private double _rulesPreviewWidth;
        [ObservableProperty] private double _rulesLevelsHeight;

        /// <summary>
        /// Copies the current window state into the settings object and saves it. A null mode
        /// option is stored as Skip or Problem. Rule sets added by SaveRuleSet are already in
        /// `_settings.RuleSets`, so they are written here too.
        /// </summary>
        public void SaveSettings()
        {
            _settings.TabIndex = TabIndex;
            _settings.NumberParameter = NumberParameter;
            _settings.NameParameter = NameParameter;
            _settings.RulesPreviewWidth = RulesPreviewWidth;
            _settings.RulesLevelsHeight = RulesLevelsHeight;
            _settings.ExistingMode = ExistingMode?.Value ?? ExistingSpaceMode.Skip;
            _settings.CurrentRules = CurrentRuleSet();
            _settings.DeletionMode = DeletionMode?.Value ?? SpaceDeletionMode.Problem;
            _settings.DeletionCondition = CurrentCondition();
            _settingsService.Save(_settings);
        }

        // ── Создание ──────────────────────────────────────────────────────

        public ObservableCollection<SourceModelInfo> SourceModels { get; } = new();
        public ObservableCollection<LevelMappingItem> Levels { get; } = new();
        public ObservableCollection<string> RoomParameterNames { get; } = new();
        public ObservableCollection<string> SpaceParameterNames { get; } = new();
        public IReadOnlyList<EnumOption<ExistingSpaceMode>> ExistingModes => SpaceManagerOptions.ExistingModes;

        [ObservableProperty] private SourceModelInfo _selectedSource;
        [ObservableProperty] private EnumOption<ExistingSpaceMode> _existingMode;
        /// <summary>Параметры помещения для правила по умолчанию (номер и имя «как есть»).</summary>
        [ObservableProperty] private string _numberParameter;
        [ObservableProperty] private string _nameParameter;

        /// <summary>
        /// A null selection keeps the previous room snapshot and preview. Otherwise rooms of the
        /// new source are read from the document captured at construction.
        /// </summary>
        partial void OnSelectedSourceChanged(SourceModelInfo value)
        {
            if (_loading || value == null) return;
            ReadRooms(_document, value.LinkInstanceId);
            RebuildPreview();
        }

        partial void OnNumberParameterChanged(string value) => RebuildPreview();
        partial void OnNameParameterChanged(string value) => RebuildPreview();

        /// <summary>
        /// Replaces the room snapshot and rebuilds the room parameter names and the level rows.
        /// </summary>
        private void ReadRooms(Document document, long linkInstanceId)
        {
            _rooms = _service.ReadRooms(document, linkInstanceId);
            RoomParameterNames.Clear();
            foreach (var name in ParameterSnapshot.CollectParameterNames(_rooms.Rooms))
                RoomParameterNames.Add(name);

            // Old rows are unsubscribed before they are cleared, so the discarded rows stop
            // calling RebuildPreview.
            foreach (var row in Levels) row.PropertyChanged -= OnLevelRowChanged;
            Levels.Clear();
            foreach (var level in _rooms.Levels.OrderBy(l => l.ElevationFeet))
            {
                var onLevel = _rooms.Rooms.Where(r => r.LevelId == level.Id).ToList();
                // Levels with no rooms get no row.
                if (onLevel.Count == 0) continue;
                var row = new LevelMappingItem(level.Id, level.Name, level.ElevationFeet, onLevel.Count,
                    onLevel.Count(r => _rooms.RoomsWithSpace.Contains(r.Id)), _targetLevels)
                {
                    // Auto-matches a host level by elevation. A source level at 10.05 ft matches a
                    // target at 10.0 ft (0.05 < 0.1) but not one at 10.2 ft (0.15). With no match
                    // TargetLevel stays null.
                    TargetLevel = _targetLevels.FirstOrDefault(t => Math.Abs(t.ElevationFeet - level.ElevationFeet) < LevelTolerance),
                };
                // The handler is attached after the initializer, so setting TargetLevel above does
                // not trigger a rebuild.
                row.PropertyChanged += OnLevelRowChanged;
                Levels.Add(row);
            }
        }

        /// <summary>
        /// Any property change on a level row, such as its check mark or target level, rebuilds the
        /// preview.
        /// </summary>
        private void OnLevelRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => RebuildPreview();

        /// <summary>
        /// Refreshes the space snapshot, the target level options, the writable space parameter
        /// names and the deletion rows.
        /// </summary>
        private void ReadSpaces(Document document)
        {
            _spaces = _service.ReadSpaces(document);
            _targetLevels = _spaces.Levels.OrderBy(l => l.ElevationFeet)
                .Select(l => new LevelOption(l.Id, l.Name, l.ElevationFeet)).ToList();
            SpaceParameterNames.Clear();
            foreach (var name in _spaces.WritableParameterNames) SpaceParameterNames.Add(name);

            // Remembers which deletion levels were checked, by level id, so the check marks
            // survive the rebuild.
            var selected = DeletionLevels.Where(r => r.IsSelected).Select(r => r.LevelId).ToHashSet();
            foreach (var row in DeletionLevels) row.PropertyChanged -= OnDeletionRowChanged;
            DeletionLevels.Clear();
            var stats = SpaceDeletionFilter.StatsByLevel(_spaces.Spaces);
            foreach (var level in _spaces.Levels.OrderBy(l => l.ElevationFeet))
            {
                // A level with no spaces gets no stats entry; `s` then stays at its default value.
                stats.TryGetValue(level.Id, out var s);
                var row = new SpaceLevelRow(level, s, selected.Contains(level.Id));
                row.PropertyChanged += OnDeletionRowChanged;
                DeletionLevels.Add(row);
            }
        }

        // ── Правила и предпросмотр ───────────────────────────────────────

        public ObservableCollection<SpaceRuleItemViewModel> Rules { get; } = new();
        public ObservableCollection<SpaceRuleSet> RuleSets { get; } = new();
        public ObservableCollection<SpacePreviewRow> Preview { get; } = new();

        [ObservableProperty] private SpaceRuleItemViewModel _selectedRule;
        [ObservableProperty] private SpaceRuleSet _selectedRuleSet;
        [ObservableProperty] private string _ruleSetName = string.Empty;
        /// <summary>Помещения без подходящего правила берут правило по умолчанию (иначе пропускаются).</summary>
        [ObservableProperty] private bool _useDefaultRule;
        [ObservableProperty] private string _previewSummary = string.Empty;

        partial void OnUseDefaultRuleChanged(bool value) => RebuildPreview();

        /// <summary>
        /// Replaces the editor rules with those of the set. Each rule gets RebuildPreview as its
        /// change callback, and the fallback check box follows the set.
        /// </summary>
        private void LoadRules(SpaceRuleSet set)
        {
            Rules.Clear();
            foreach (var rule in set.Rules)
                Rules.Add(new SpaceRuleItemViewModel(rule.Clone(), RebuildPreview));
            RuleSetName = set.Name;
            UseDefaultRule = set.Fallback == FallbackMode.UseDefault;
            SelectedRule = Rules.FirstOrDefault();
            RebuildPreview();
        }

        [RelayCommand]
        private void ApplyRuleSet()
        {
            // Does nothing when no set is selected.
            if (SelectedRuleSet != null) LoadRules(SelectedRuleSet.Clone());
        }

        /// <summary>
        /// Stores the current editor state as a named set. A blank name is ignored.
        /// </summary>
        [RelayCommand]
        private void SaveRuleSet()
        {
            var set = CurrentRuleSet();
            if (string.IsNullOrWhiteSpace(set.Name)) return;
            // An existing saved set with the same name, ignoring case, is replaced both in
            // settings and in the list. The sets reach disk only through SaveSettings.
            _settings.RuleSets.RemoveAll(s => string.Equals(s.Name, set.Name, StringComparison.OrdinalIgnoreCase));
            _settings.RuleSets.Add(set);
            // Preset entries are kept, so saving under a preset name adds a second entry next to
            // the preset.
            foreach (var same in RuleSets.Where(s => !IsPreset(s) && string.Equals(s.Name, set.Name, StringComparison.OrdinalIgnoreCase)).ToList())
                RuleSets.Remove(same);
            RuleSets.Add(set);
            Status = $"Набор правил «{set.Name}» сохранён";
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the two preset names.
        /// </summary>
        private static bool IsPreset(SpaceRuleSet set) =>
            set.Name == SpaceRulePresets.ResidentialAdskName || set.Name == SpaceRulePresets.OfficeName;

        [RelayCommand]
        private void AddRule()
        {
            // The name counts on from the current rule count: with 2 rules the new one is "Правило
            // 3". Its templates start from the current number and name parameters.
            var rule = new SpaceRuleItemViewModel(new SpaceRule
            {
                Name = "Правило " + (Rules.Count + 1),
                NumberTemplate = ValueTemplate.ForParameter(NumberParameter),
                NameTemplate = ValueTemplate.ForParameter(NameParameter),
            }, RebuildPreview);
            Rules.Add(rule);
            SelectedRule = rule;
            RebuildPreview();
        }

        [RelayCommand]
        private void RemoveRule()
        {
            // After removal the first remaining rule is selected, or null when none remain.
            if (SelectedRule == null) return;
            Rules.Remove(SelectedRule);
            SelectedRule = Rules.FirstOrDefault();
            RebuildPreview();
        }

        /// <summary>
        /// Builds a fresh set from the editor. The name is trimmed, and a null name becomes empty.
        /// </summary>
        private SpaceRuleSet CurrentRuleSet() => new SpaceRuleSet
        {
            Name = RuleSetName?.Trim() ?? string.Empty,
            Fallback = UseDefaultRule ? FallbackMode.UseDefault : FallbackMode.Skip,
            Rules = Rules.Select(r => r.ToModel()).ToList(),
        };

        /// <summary>
        /// The rule used when UseDefaultRule is on and no rule fits a room.
        /// </summary>
        private SpaceRule DefaultRule() => SpaceRule.FromParameters(NumberParameter, NameParameter);

        /// <summary>Планы по помещениям отмеченных уровней, у которых выбран целевой уровень.</summary>
        private List<(LevelMappingItem Level, RoomPlan Plan)> PlanSelected()
        {
            var result = new List<(LevelMappingItem, RoomPlan)>();
            if (_rooms == null) return result;
            var ruleSet = CurrentRuleSet();
            foreach (var level in Levels.Where(l => l.IsSelected))
            {
                var rooms = _rooms.Rooms.Where(r => r.LevelId == level.SourceLevelId);
                foreach (var plan in SpacePlanner.Plan(rooms, ruleSet, DefaultRule()))
                    result.Add((level, plan));
            }
            return result;
        }

        /// <summary>
        /// Recomputes the plans and fills the preview rows, the per-rule parameter examples and the
        /// summary.
        /// </summary>
        private void RebuildPreview()
        {
            if (_loading) return;
            var plans = PlanSelected();
            Preview.Clear();
            foreach (var (level, plan) in plans)
            {
                var room = plan.Room;
                // The source column is the room's number and name joined by a space and trimmed.
                // For example, number "101" with no name gives "101".
                var source = ((room.GetValue(NumberParameter) ?? string.Empty) + " " + (room.GetValue(NameParameter) ?? string.Empty)).Trim();
                Preview.Add(new SpacePreviewRow(level.SourceLevelName, source,
                    plan.IsSkipped ? "—" : plan.Rule.Name, plan.Number.Value, plan.Name.Value,
                    plan.HasWarnings || level.TargetLevel == null, plan.IsSkipped));
            }

            // Examples of the parameter rows: the values the first room of each rule would get.
            for (var i = 0; i < Rules.Count; i++)
            {
                // Rule i's example comes from the first non-skipped plan that used rule i. When no
                // such plan exists, every example of that rule becomes empty.
                var first = plans.Select(p => p.Plan).FirstOrDefault(p => !p.IsSkipped && p.RuleIndex == i);
                foreach (var row in Rules[i].Parameters)
                {
                    // Target parameter names are trimmed and compared ignoring case.
                    var value = first?.Parameters.FirstOrDefault(p => string.Equals(p.ParameterName,
                        row.TargetParameter?.Trim(), StringComparison.OrdinalIgnoreCase))?.Value.Value ?? string.Empty;
                    row.Example = value;
                    row.IsExampleEmpty = value.Length == 0;
                }
            }

            // Skipped plans are counted in the total as well as under "пропущено".
            var duplicates = SpacePlanner.FindDuplicateNumbers(plans.Select(p => p.Plan));
            PreviewSummary = $"Помещений: {plans.Count}, пропущено: {plans.Count(p => p.Plan.IsSkipped)}, "
                             + $"с предупреждениями: {plans.Count(p => p.Plan.HasWarnings)}, повторов номеров: {duplicates.Count}";
        }

        [RelayCommand]
        private async Task CreateAsync()
        {
            // A second click while busy, or a click with no source, does nothing.
            if (SelectedSource == null || IsBusy) return;
            // Only plans that are not skipped and whose level has a target level become items to
            // create.
            var items = PlanSelected()
                .Where(p => !p.Plan.IsSkipped && p.Level.TargetLevel != null)
                .Select(p => new SpaceCreateItem(p.Plan.Room.Id, p.Level.TargetLevel.Id, p.Plan.Number.Value, p.Plan.Name.Value,
                    p.Plan.Parameters.Select(x => new KeyValuePair<string, string>(x.ParameterName, x.Value.Value)).ToList()))
                .ToList();
            if (items.Count == 0)
            {
                Status = "Нет помещений для создания пространств";
                return;
            }

            // The link id and mode are captured here, before the queued delegate runs, so it does
            // not read window state later.
            var linkId = SelectedSource.LinkInstanceId;
            var mode = ExistingMode?.Value ?? ExistingSpaceMode.Skip;
            IsBusy = true;
            try
            {
                // Creation and both re-reads run in one queued call against the then-active
                // document. Spaces are read before rooms, for the same target-level reason as in
                // the constructor.
                var result = await _queue.RunAsync(app =>
                {
                    var document = app.ActiveUIDocument.Document;
                    var created = _service.CreateSpaces(document, linkId, items, mode);
                    ReadSpaces(document);
                    ReadRooms(document, linkId);
                    return created;
                });
                // The preview and deletion counts are rebuilt on the awaiting side, from the
                // refreshed snapshots.
                RebuildPreview();
                RefreshDeletion();
                Status = Describe(result);
            }
            catch (Exception ex)
            {
                Status = "Не удалось создать пространства: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The created, updated and skipped counts always appear. Failures, unbounded spaces,
        /// parameter issues and busy elements are appended only when there are any; for example, 3
        /// created, 0 updated and 1 skipped gives "Создано: 3, обновлено: 0, пропущено: 1".
        /// </summary>
        private static string Describe(SpaceCreateResult result)
        {
            var sb = new StringBuilder($"Создано: {result.Created}, обновлено: {result.Updated}, пропущено: {result.Skipped}");
            if (result.Failed > 0) sb.Append($", ошибок: {result.Failed}");
            if (result.Unbounded.Count > 0) sb.Append($". Не окружены границами: {result.Unbounded.Count}");
            foreach (var issue in result.ParameterIssues)
                sb.Append($". Параметр «{issue.ParameterName}»: {issue.Reason} ({issue.Count})");
            if (result.Busy.Count > 0) sb.Append(". Заняты другими: ").Append(result.Busy.Describe());
            return sb.ToString();
        }

        // ── Удаление ──────────────────────────────────────────────────────

        public ObservableCollection<SpaceLevelRow> DeletionLevels { get; } = new();

        public IReadOnlyList<EnumOption<SpaceDeletionMode>> DeletionModes { get; } = new[]
        {
            new EnumOption<SpaceDeletionMode>(SpaceDeletionMode.All, "Все"),
            new EnumOption<SpaceDeletionMode>(SpaceDeletionMode.Problem, "Неразмещённые и неокружённые"),
            new EnumOption<SpaceDeletionMode>(SpaceDeletionMode.ByCondition, "По условию"),
        };

        public IReadOnlyList<EnumOption<ConditionOperator>> Operators => SpaceManagerOptions.Operators;

        [ObservableProperty] private EnumOption<SpaceDeletionMode> _deletionMode;
        [ObservableProperty] private string _conditionParameter;
        [ObservableProperty] private EnumOption<ConditionOperator> _conditionOperator;
        [ObservableProperty] private string _conditionValue;
        [ObservableProperty] private int _toDeleteCount;

        partial void OnDeletionModeChanged(EnumOption<SpaceDeletionMode> value) => RefreshDeletion();
        partial void OnConditionParameterChanged(string value) => RefreshDeletion();
        partial void OnConditionOperatorChanged(EnumOption<ConditionOperator> value) => RefreshDeletion();
        partial void OnConditionValueChanged(string value) => RefreshDeletion();

        /// <summary>
        /// Only check-mark changes refresh the counts. This way the ToDelete values that
        /// RefreshDeletion itself assigns do not start it again.
        /// </summary>
        private void OnDeletionRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SpaceLevelRow.IsSelected)) RefreshDeletion();
        }

        /// <summary>
        /// Null fields fall back to an empty parameter name, the IsFilled operator and an empty
        /// value.
        /// </summary>
        private RuleCondition CurrentCondition() => new RuleCondition
        {
            ParameterName = ConditionParameter ?? string.Empty,
            Operator = ConditionOperator?.Value ?? Core.SpaceManager.ConditionOperator.IsFilled,
            Value = ConditionValue ?? string.Empty,
        };

        private IReadOnlyList<SpaceSnapshot> SelectedForDeletion(ICollection<long> levelIds) =>
            _spaces == null
                ? Array.Empty<SpaceSnapshot>()
                : SpaceDeletionFilter.Select(_spaces.Spaces, levelIds,
                    DeletionMode?.Value ?? SpaceDeletionMode.Problem, CurrentCondition());

        /// <summary>
        /// Each row's ToDelete counts its own level, whether checked or not. The total sums only
        /// checked rows: with rows of 5 and 3 and only the first checked, ToDeleteCount is 5.
        /// </summary>
        private void RefreshDeletion()
        {
            if (_loading) return;
            foreach (var row in DeletionLevels)
                row.ToDelete = SelectedForDeletion(new[] { row.LevelId }).Count;
            ToDeleteCount = DeletionLevels.Where(r => r.IsSelected).Sum(r => r.ToDelete);
        }

        [RelayCommand]
        private async Task DeleteAsync()
        {
            if (IsBusy) return;
            // The ids come from the current snapshot, before the queued call runs.
            var ids = SelectedForDeletion(DeletionLevels.Where(r => r.IsSelected).Select(r => r.LevelId).ToHashSet())
                .Select(s => s.Id).ToList();
            if (ids.Count == 0)
            {
                Status = "Нет пространств для удаления на выбранных уровнях";
                return;
            }

            IsBusy = true;
            try
            {
                var result = await _queue.RunAsync(app =>
                {
                    var document = app.ActiveUIDocument.Document;
                    var deleted = _service.DeleteSpaces(document, ids);
                    ReadSpaces(document);
                    // Rooms are re-read only when a source is selected, so the "has space" counts
                    // in the level rows follow the deletion.
                    if (SelectedSource != null) ReadRooms(document, SelectedSource.LinkInstanceId);
                    return deleted;
                });
                RebuildPreview();
                RefreshDeletion();
                Status = $"Удалено пространств: {result.Deleted}"
                         + (result.Busy.Count > 0 ? ". Заняты другими: " + result.Busy.Describe() : string.Empty);
            }
            catch (Exception ex)
            {
                Status = "Не удалось удалить пространства: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task SelectProblemAsync()
        {
            // Takes every problem space in the snapshot, whichever levels are checked. With no
            // snapshot the list is empty.
            var ids = _spaces?.Spaces.Where(s => s.IsProblem).Select(s => s.Id).ToList() ?? new List<long>();
            await _queue.RunAsync(app => _service.Select(app.ActiveUIDocument, ids));
        }
    }
}
