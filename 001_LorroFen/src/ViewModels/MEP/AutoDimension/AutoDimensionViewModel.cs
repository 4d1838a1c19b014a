/*
 * A dialog view model for automatic dimensioning of pipes, ducts and trays on the active view. The
 * constructor fills its properties and rows from the view info and a saved config. ApplyConfig
 * loads the settings with the _applying flag raised, and ToConfig reads them back into a new
 * config with numeric limits applied. Named presets live in a private dictionary; the preset
 * commands copy snapshots in and out of it and rebuild the Presets list. Three change handlers set
 * IsModified on any edit, except edits made during ApplyConfig and changes to names in Untracked.
 */
using LorroFen.Services.MEP.AutoDimension;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using LorroFen.Core.AutoDimension;
using LorroFen.Models.MEP.AutoDimension;
using LorroFen.Views.Common;

namespace LorroFen.ViewModels.MEP.AutoDimension
{
    /// <summary>
    /// Авторасстановка привязок.
    /// </summary>
    public sealed partial class AutoDimensionViewModel : ObservableObject
    {
        public const string CommandTitle = "Авторасстановка привязок";
        public const string DefaultType = "По умолчанию";

        /// <summary>
        /// Properties whose change events do not count as user edits: derived values, preset state,
        /// scope and storage. IsModified has to be here: otherwise setting it to false would raise
        /// its own change event, and OnSelfChanged would set it back to true. ActivePreset is not
        /// listed, so assigning it marks the window modified.
        /// </summary>
        private static readonly HashSet<string> Untracked = new HashSet<string>
        {
            nameof(IsModified), nameof(ShowModified), nameof(PresetTitle), nameof(HasActivePreset),
            nameof(Storage), nameof(IsProjectStorage), nameof(IsLocalStorage),
            nameof(ScopeView), nameof(ScopeRect), nameof(ScopeSelection), nameof(ScopeHint), nameof(Summary),
            nameof(SaveSnapshot), nameof(CanRun), nameof(PriorityHint), nameof(ProjectCheck), nameof(LocalCheck),
            nameof(ExcludedSummary), nameof(EdgeApplies), nameof(RunLabel), nameof(ShowMoreRules), nameof(MoreRulesGlyph),
            nameof(DimensionTypeInfo)
        };

        /// <summary>
        /// Source of the element counts, the selected elements and the dimension type descriptions.
        /// </summary>
        private readonly AutoDimensionViewInfo _info;
        /// <summary>
        /// Preset settings keyed by exact preset name. Keys are never blank, because the
        /// constructor skips blank names and AskName rejects them.
        /// </summary>
        private readonly Dictionary<string, AutoDimensionConfig> _presets = new Dictionary<string, AutoDimensionConfig>();
        /// <summary>
        /// Set only while ApplyConfig runs, so the change handlers do not treat loaded values as
        /// user edits.
        /// </summary>
        private bool _applying;

        public AutoDimensionViewModel(AutoDimensionViewInfo info, AutoDimensionConfig config,
            AutoDimensionStorage storage)
        {
            _info = info;
            ViewName = info.ViewName;
            // A scale of 100 gives "1:100".
            ViewScale = "1:" + info.Scale;
            SelectionCount = info.Selected.Count;
            PipesCount = Count(info.Pipes);
            DuctsCount = Count(info.Ducts);
            TraysCount = Count(info.Trays);
            // DefaultType always comes first. ApplyConfig and DimensionTypeInfo map it to an empty
            // type name.
            DimensionTypes = new ObservableCollection<string>(new[] { DefaultType }.Concat(info.DimensionTypes));

            // Each curve type row is subscribed so that excluding a type updates the summary, the
            // excluded list and IsModified.
            foreach (var (kind, name, elements) in info.CurveTypes)
            {
                var row = new DimCurveTypeRow(kind, name, elements);
                row.PropertyChanged += OnTypeRowChanged;
                CurveTypes.Add(row);
            }

            for (var i = 0; i < info.Models.Count; i++)
            {
                var row = new DimModelRow(info.Models[i], i == 0);
                row.PropertyChanged += OnRowChanged;
                Models.Add(row);
            }

            // Presets with blank names are dropped. If two presets share a name, the later one
            // wins.
            foreach (var preset in config.Presets.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                _presets[preset.Name] = preset.Settings;
            // An active preset name that did not survive the filter becomes empty, so
            // HasActivePreset is false.
            ActivePreset = _presets.ContainsKey(config.ActivePreset) ? config.ActivePreset : string.Empty;

            // Written to the backing field, so no change event is raised.
            _storage = storage;

            ApplyConfig(config);
            // Scope is not read from the config. It starts on the selection when elements are
            // selected, otherwise on the whole view.
            if (HasSelection)
                ScopeSelection = true;
            else
                ScopeView = true;
            RefreshPresets();
            // Subscribed last, so none of the constructor's assignments mark the window as
            // modified.
            PropertyChanged += OnSelfChanged;
        }

        public string ViewName { get; }
        public string ViewScale { get; }

        public bool ModPlusDimBias => _info.ModPlusDimBias;

        public int SelectionCount { get; }
        public bool HasSelection => SelectionCount > 0;
        public string SelectionLabel => "Выбранные (" + SelectionCount + ")";

        /// <summary>
        /// 3 gives "3 шт.", and 0 or less gives the "not on view" text.
        /// </summary>
        private static string Count(int n) => n > 0 ? n + " шт." : "нет на виде";
        public string PipesCount { get; }
        public string DuctsCount { get; }
        public string TraysCount { get; }

        /// <summary>
        /// The three scope flags are read with a fixed precedence in Scope and ScopeHint, so only
        /// one of them needs to be true.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ScopeHint), nameof(Summary))]
        private bool _scopeView;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ScopeHint), nameof(Summary), nameof(RunLabel))]
        private bool _scopeRect;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ScopeHint), nameof(Summary))]
        private bool _scopeSelection;

        public string ScopeHint
        {
            get
            {
                if (ScopeRect) return "После «Расставить» окно закроется. Укажите рамку на виде.";
                return ScopeSelection
                    ? "Только выбранные элементы. Привязки ищутся по всему виду."
                    : "Все трубы, воздуховоды и лотки активного вида.";
            }
        }

        /// <summary>
        /// Selection wins over Rectangle, and View is the fallback when neither flag is set.
        /// </summary>
        public AutoDimensionScope Scope
        {
            get
            {
                if (ScopeSelection) return AutoDimensionScope.Selection;
                return ScopeRect ? AutoDimensionScope.Rectangle : AutoDimensionScope.View;
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Summary), nameof(CanRun))]
        private bool _pipes;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Summary), nameof(CanRun), nameof(EdgeApplies))]
        private bool _ducts;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Summary), nameof(CanRun), nameof(EdgeApplies))]
        private bool _trays;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EdgeApplies))]
        private bool _ductByEdge;

        [ObservableProperty]
        private bool _ductByAxis;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EdgeApplies))]
        private bool _trayByEdge;

        [ObservableProperty]
        private bool _trayByAxis;

        [ObservableProperty]
        private bool _edgeNear;

        [ObservableProperty]
        private bool _edgeFar;

        /// <summary>
        /// True only when at least one enabled category is measured by edge. For example, ducts on
        /// by edge with trays off gives true; ducts off with trays on by axis gives false.
        /// </summary>
        public bool EdgeApplies => (Ducts && DuctByEdge) || (Trays && TrayByEdge);

        public System.Collections.ObjectModel.ObservableCollection<DimCurveTypeRow> CurveTypes { get; } =
            new System.Collections.ObjectModel.ObservableCollection<DimCurveTypeRow>();

        /// <summary>
        /// Excluded type keys from the config that have no row on this view. ToConfig writes them
        /// back so they are not lost.
        /// </summary>
        private List<string> _excludedOffView = new List<string>();

        public string ExcludedSummary
        {
            get
            {
                var names = CurveTypes.Where(r => r.Excluded).Select(r => r.Name).ToList();
                if (names.Count == 0) return "нет";
                // One or two names are joined with a comma. Three or more give a count, such as "3
                // типа".
                return names.Count > 2 ? names.Count + " типа" : string.Join(", ", names);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<DimCurveTypeRow> ExcludedTypes { get; } =
            new System.Collections.ObjectModel.ObservableCollection<DimCurveTypeRow>();

        /// <summary>
        /// Rebuilds the list in CurveTypes order from the rows whose Excluded flag is set.
        /// </summary>
        private void RefreshExcluded()
        {
            ExcludedTypes.Clear();
            foreach (var row in CurveTypes.Where(r => r.Excluded)) ExcludedTypes.Add(row);
        }

        /// <summary>
        /// Any row change refreshes the summary text, but the ExcludedTypes list is rebuilt only
        /// when Excluded itself changes.
        /// </summary>
        private void OnTypeRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ExcludedSummary));
            if (e.PropertyName == nameof(DimCurveTypeRow.Excluded)) RefreshExcluded();
            if (!_applying) IsModified = true;
        }

        public System.Collections.ObjectModel.ObservableCollection<DimModelRow> Models { get; } =
            new System.Collections.ObjectModel.ObservableCollection<DimModelRow>();

        [ObservableProperty]
        private bool _noGrids;

        [ObservableProperty]
        private bool _walls;

        [ObservableProperty]
        private bool _columns;

        [ObservableProperty]
        private bool _structuralColumns;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PriorityHint))]
        private bool _priorityNearest;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PriorityHint))]
        private bool _priorityGrids;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PriorityHint))]
        private bool _priorityStructures;

        /// <summary>
        /// Grids take precedence over structures, and nearest is the fallback. This matches how
        /// ToConfig picks Priority.
        /// </summary>
        public string PriorityHint
        {
            get
            {
                if (PriorityGrids) return "Ось, если она есть поблизости. Иначе ближайшая грань.";
                return PriorityStructures
                    ? "Грань конструкции, если она есть. Иначе ближайшая ось."
                    : "Берётся ближайшая параллельная ось или грань.";
            }
        }

        [ObservableProperty]
        private double _chainGap;

        [ObservableProperty]
        private double _minRunLength;

        [ObservableProperty]
        private double _endOffset;

        [ObservableProperty]
        private double _maxRefDistance;

        [ObservableProperty]
        private double _minRefGap;

        [ObservableProperty]
        private double _minChainStep;

        [ObservableProperty]
        private int _maxChainSize;

        [ObservableProperty]
        private bool _moveText;

        public System.Collections.ObjectModel.ObservableCollection<string> DimensionTypes { get; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DimensionTypeInfo))]
        private string _dimensionType = DefaultType;

        [ObservableProperty]
        private bool _saveSnapshot;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MoreRulesGlyph))]
        private bool _showMoreRules;

        /// <summary>
        /// Switches between two glyphs according to ShowMoreRules.
        /// </summary>
        public string MoreRulesGlyph => ShowMoreRules ? "\uE70D" : "\uE76C";

        /// <summary>
        /// Rectangle and selection scopes return fixed texts. For the view scope, enabled
        /// categories with a zero count are left out; for example, pipes on with 5, ducts on with 0
        /// and trays off gives "На виде: труб 5".
        /// </summary>
        public string Summary
        {
            get
            {
                if (ScopeRect) return "Элементы посчитаются после выбора рамки";
                if (ScopeSelection) return "Выбрано элементов сетей: " + SelectionCount;
                var counts = new List<string>();
                if (Pipes && _info.Pipes > 0) counts.Add("труб " + _info.Pipes);
                if (Ducts && _info.Ducts > 0) counts.Add("воздуховодов " + _info.Ducts);
                if (Trays && _info.Trays > 0) counts.Add("лотков " + _info.Trays);
                return counts.Count > 0
                    ? "На виде: " + string.Join(", ", counts)
                    : "Нечего образмеривать: включите категорию";
            }
        }

        public string RunLabel => ScopeRect ? "Указать рамку" : "Расставить";

        public string DimensionTypeInfo
        {
            get
            {
                // The default entry is looked up under the empty key. A name with no entry gives
                // an empty string.
                var key = DimensionType == DefaultType ? "" : DimensionType;
                return _info.DimensionTypeInfo.TryGetValue(key, out var text) ? text : "";
            }
        }

        /// <summary>
        /// Depends only on the category switches, not on how many elements the view has.
        /// </summary>
        public bool CanRun => Pipes || Ducts || Trays;

        /// <summary>
        /// The try/finally clears _applying even if an assignment throws, so change tracking is
        /// never left switched off.
        /// </summary>
        private void ApplyConfig(AutoDimensionConfig c)
        {
            _applying = true;
            try
            {
                Pipes = c.Pipes;
                Ducts = c.Ducts;
                Trays = c.Trays;
                DuctByEdge = c.RectDuctMode == MeasureMode.Edge;
                // Each axis flag is the inverse of its edge flag, so exactly one mode of each pair
                // starts checked.
                DuctByAxis = !DuctByEdge;
                TrayByEdge = c.TrayMode == MeasureMode.Edge;
                TrayByAxis = !TrayByEdge;
                EdgeNear = c.Edge == EdgeSide.Near;
                EdgeFar = !EdgeNear;
                // A priority value other than these three leaves all three flags false. ToConfig
                // then writes Nearest.
                PriorityNearest = c.Priority == RefPriority.Nearest;
                PriorityGrids = c.Priority == RefPriority.GridsFirst;
                PriorityStructures = c.Priority == RefPriority.StructuresFirst;
                ChainGap = c.ChainGap;
                MinRunLength = c.MinRunLength;
                EndOffset = c.EndOffset;
                MaxRefDistance = c.MaxRefDistance;
                MinRefGap = c.MinRefGap;
                MinChainStep = c.MinChainStep;
                MaxChainSize = c.MaxChainSize;
                MoveText = c.MoveText;
                // A type is matched by its row Key against the config's excluded keys.
                foreach (var row in CurveTypes) row.Excluded = c.ExcludedTypes.Contains(row.Key);
                // Настройка типа, которого на этом виде сейчас нет, ни показать, ни изменить нельзя: окно сохранит её как есть.
                _excludedOffView = c.ExcludedTypes.Where(k => CurveTypes.All(r => r.Key != k)).ToList();
                OnPropertyChanged(nameof(ExcludedSummary));
                RefreshExcluded();
                Walls = c.Walls;
                Columns = c.Columns;
                StructuralColumns = c.StructuralColumns;
                // A type name that is not in the list falls back to DefaultType.
                DimensionType = DimensionTypes.Contains(c.DimensionTypeName) ? c.DimensionTypeName : DefaultType;
                SaveSnapshot = c.SaveSnapshot;

                // Only rows with CanStructures can be set. A null StructureModels list selects
                // every such row with a non-empty key; otherwise the match is a case-insensitive
                // name lookup.
                foreach (var row in Models)
                    row.Structures = row.CanStructures && (c.StructureModels == null
                        ? row.Key != ""
                        : c.StructureModels.Any(m => string.Equals(m, row.Key, StringComparison.OrdinalIgnoreCase)));
                // The fallback order is the config's grid model, then the first row that can hold
                // grids, then "-". A row is chosen only if it can hold grids and its key matches,
                // so at most one row gets Grids and NoGrids is true when none matches.
                var gridKey = c.GridModel ?? Models.FirstOrDefault(r => r.CanGrids)?.Key ?? "-";
                var gridModel = Models.FirstOrDefault(r => r.CanGrids
                                                           && string.Equals(r.Key, gridKey, StringComparison.OrdinalIgnoreCase));
                foreach (var row in Models) row.Grids = row == gridModel;
                NoGrids = gridModel == null;
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// Negative numbers are clamped to 0, and MaxRefDistance is raised to at least 100; for
        /// example, -5 gives 0 and 50 gives 100. Off-view exclusions are merged in and duplicates
        /// dropped. GridModel is "-" when NoGrids is set or no row holds grids. The whole preset
        /// dictionary is copied into Presets.
        /// </summary>
        public AutoDimensionConfig ToConfig()
        {
            var c = new AutoDimensionConfig
            {
                Pipes = Pipes,
                Ducts = Ducts,
                Trays = Trays,
                RectDuctMode = DuctByAxis ? MeasureMode.Axis : MeasureMode.Edge,
                TrayMode = TrayByAxis ? MeasureMode.Axis : MeasureMode.Edge,
                Edge = EdgeFar ? EdgeSide.Far : EdgeSide.Near,
                Priority = PriorityGrids
                    ? RefPriority.GridsFirst
                    : (PriorityStructures ? RefPriority.StructuresFirst : RefPriority.Nearest),
                ChainGap = Math.Max(0, ChainGap),
                MinRunLength = Math.Max(0, MinRunLength),
                EndOffset = Math.Max(0, EndOffset),
                MaxRefDistance = Math.Max(100, MaxRefDistance),
                MinRefGap = Math.Max(0, MinRefGap),
                MinChainStep = Math.Max(0, MinChainStep),
                MaxChainSize = Math.Max(0, MaxChainSize),
                MoveText = MoveText,
                ExcludedTypes = CurveTypes.Where(r => r.Excluded).Select(r => r.Key)
                    .Concat(_excludedOffView).Distinct().ToList(),
                Walls = Walls,
                Columns = Columns,
                StructuralColumns = StructuralColumns,
                StructureModels = Models.Where(r => r.Structures).Select(r => r.Key).ToList(),
                GridModel = NoGrids ? "-" : (Models.FirstOrDefault(r => r.Grids)?.Key ?? "-"),
                DimensionTypeName = DimensionType == DefaultType ? string.Empty : DimensionType,
                SaveSnapshot = SaveSnapshot,
                Presets = _presets.Select(p => new AutoDimensionPreset { Name = p.Key, Settings = p.Value }).ToList(),
                ActivePreset = ActivePreset
            };
            return c;
        }

        /// <summary>
        /// Stays false while no preset is active, even when the window has been edited.
        /// </summary>
        public bool ShowModified => IsModified && HasActivePreset;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowModified))]
        private bool _isModified;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActivePreset), nameof(PresetTitle), nameof(ShowModified))]
        private string _activePreset = string.Empty;

        public System.Collections.ObjectModel.ObservableCollection<AutoDimensionPresetItem> Presets { get; } =
            new System.Collections.ObjectModel.ObservableCollection<AutoDimensionPresetItem>();

        /// <summary>
        /// Requires the name to be non-empty and still a key of _presets, so a deleted or
        /// never-loaded name counts as no preset.
        /// </summary>
        public bool HasActivePreset => ActivePreset.Length > 0 && _presets.ContainsKey(ActivePreset);
        public string PresetTitle => HasActivePreset ? "Набор: " + ActivePreset : "Набор: —";

        /// <summary>
        /// Changes to the dictionary raise no events, so this rebuilds the sorted list (current
        /// culture, case ignored), marking the active item. It also raises the dependent properties
        /// and the CanExecute state of the three commands that need an active preset.
        /// </summary>
        private void RefreshPresets()
        {
            Presets.Clear();
            foreach (var preset in _presets.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
                Presets.Add(new AutoDimensionPresetItem(preset, preset == ActivePreset));
            OnPropertyChanged(nameof(HasActivePreset));
            OnPropertyChanged(nameof(PresetTitle));
            OnPropertyChanged(nameof(ShowModified));
            SavePresetCommand.NotifyCanExecuteChanged();
            RenamePresetCommand.NotifyCanExecuteChanged();
            DeletePresetCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand]
        private void SelectPreset(string name)
        {
            // A null or unknown name is ignored.
            if (name == null || !_presets.TryGetValue(name, out var preset)) return;
            // Asks only when an active preset has unsaved edits and a different preset is chosen.
            // Choosing the same preset again reapplies it without asking.
            if (IsModified && HasActivePreset && name != ActivePreset
                && !MessageDialog.Ask(CommandTitle, "Изменения набора «" + ActivePreset + "» не сохранены",
                    "Подставить настройки набора «" + name + "»? Текущие изменения пропадут.", "Подставить"))
                return;
            // ApplyConfig and ActivePreset both run before IsModified is cleared. Setting
            // ActivePreset raises OnSelfChanged, which would otherwise leave the flag set.
            ApplyConfig(preset);
            ActivePreset = name;
            RefreshPresets();
            IsModified = false;
        }

        [RelayCommand(CanExecute = nameof(HasActivePreset))]
        private void SavePreset()
        {
            // The key set does not change, so the list needs no rebuild.
            _presets[ActivePreset] = PresetSnapshot();
            IsModified = false;
        }

        [RelayCommand]
        private void SavePresetAs(Window owner)
        {
            // With an active preset "A", the suggested name is "A (копия)".
            var name = AskName("Название нового набора:", HasActivePreset ? ActivePreset + " (копия)" : "", owner);
            if (name == null) return;
            // Overwriting an existing name needs confirmation. Declining leaves the dictionary and
            // the active preset unchanged.
            if (_presets.ContainsKey(name)
                && !MessageDialog.Ask(CommandTitle, "Набор «" + name + "» уже есть",
                    "Заменить его текущими настройками?", "Заменить"))
                return;
            // IsModified is cleared last, because assigning ActivePreset sets it.
            _presets[name] = PresetSnapshot();
            ActivePreset = name;
            RefreshPresets();
            IsModified = false;
        }

        [RelayCommand(CanExecute = nameof(HasActivePreset))]
        private void RenamePreset(Window owner)
        {
            var name = AskName("Новое название набора:", ActivePreset, owner);
            // Cancel, an empty name or the unchanged name do nothing.
            if (name == null || name == ActivePreset) return;
            if (_presets.ContainsKey(name))
            {
                MessageDialog.Warning(CommandTitle, "Набор «" + name + "» уже есть", "Выберите другое название.");
                return;
            }
            // The settings are read under the old key before that key is removed.
            _presets[name] = _presets[ActivePreset];
            _presets.Remove(ActivePreset);
            ActivePreset = name;
            RefreshPresets();
        }

        [RelayCommand(CanExecute = nameof(HasActivePreset))]
        private void DeletePreset()
        {
            // Only the dictionary entry is removed; the settings shown in the window stay as they
            // are.
            if (!MessageDialog.Ask(CommandTitle, "Удалить набор «" + ActivePreset + "»?",
                    "Текущие настройки окна останутся.", "Удалить")) return;
            _presets.Remove(ActivePreset);
            ActivePreset = string.Empty;
            RefreshPresets();
        }

        /// <summary>
        /// Returns null for a cancelled dialog or a whitespace-only name; otherwise returns the
        /// trimmed text.
        /// </summary>
        private static string AskName(string prompt, string current, Window owner)
        {
            var dialog = new InputDialog(MessageDialog.TitleFor(CommandTitle), prompt, current, "Сохранить") { Owner = owner };
            if (dialog.ShowDialog() != true) return null;
            var name = dialog.Value.Trim();
            return name.Length > 0 ? name : null;
        }

        /// <summary>Набор хранит только настройки раскладки, не список наборов.</summary>
        private AutoDimensionConfig PresetSnapshot()
        {
            // The preset list and active name are cleared so that stored presets never contain
            // nested presets.
            var snapshot = ToConfig();
            snapshot.Presets = new List<AutoDimensionPreset>();
            snapshot.ActivePreset = string.Empty;
            return snapshot;
        }

        public bool IsProjectStorage => Storage == AutoDimensionStorage.Project;
        public bool IsLocalStorage => Storage == AutoDimensionStorage.Local;
        public string ProjectCheck => IsProjectStorage ? "\uE73E" : "";
        public string LocalCheck => IsLocalStorage ? "\uE73E" : "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProjectStorage), nameof(IsLocalStorage), nameof(ProjectCheck), nameof(LocalCheck))]
        private AutoDimensionStorage _storage;

        /// <summary>
        /// Storage is in Untracked, so switching the storage place does not mark a preset as
        /// modified.
        /// </summary>
        [RelayCommand]
        private void StoreInProject() => Storage = AutoDimensionStorage.Project;

        [RelayCommand]
        private void StoreLocally() => Storage = AutoDimensionStorage.Local;

        /// <summary>
        /// A null property name, which signals that all properties changed, is ignored, as are the
        /// Untracked names.
        /// </summary>
        private void OnSelfChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_applying || e.PropertyName == null || Untracked.Contains(e.PropertyName)) return;
            IsModified = true;
        }

        /// <summary>
        /// Any change on a model row counts as an edit, unless ApplyConfig is the one setting it.
        /// </summary>
        private void OnRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!_applying) IsModified = true;
        }
    }
}
