/*
 * Builds the "Авторасстановка марок" window state from a Revit view, the saved AutoTagConfig and
 * the current selection. The constructor creates one AutoTagCategoryRow per supported tag category
 * and then applies the config. ApplyConfig and ToConfig map between the window and an
 * AutoTagConfig in both directions. Named presets live in a private dictionary that the preset
 * commands edit, and RefreshPresets keeps the visible list and command states in step with it.
 * "Расставить" only raises RequestClose, and the caller reads Scope, ToConfig and Storage
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.AutoTag;
using LorroFen.Models.GALVODOR.AutoTag;
using LorroFen.Services.GALVODOR.AutoTag;
using LorroFen.Views.Common;

namespace LorroFen.ViewModels.GALVODOR.AutoTag
{
    /// <summary>
    /// Окно «Авторасстановка марок»: категории и их марки, правила раскладки и отбора, наборы
    /// настроек и место их хранения. «Расставить» закрывает окно (RequestClose).
    /// </summary>
    public sealed partial class AutoTagViewModel : ObservableObject
    {
        public const string CommandTitle = "Авторасстановка марок";

        /// <summary>
        /// Preset name to its settings. The dictionary itself raises no notifications, so every
        /// change to it must be followed by RefreshPresets.
        /// </summary>
        private readonly Dictionary<string, AutoTagConfig> _presets = new Dictionary<string, AutoTagConfig>();

        /// <summary>Окно закрывается с результатом «Расставить».</summary>
        public event Action RequestClose;

        public AutoTagViewModel(Document doc, View view, AutoTagConfig config, AutoTagSettingsStorage storage,
                                ICollection<ElementId> selection)
        {
            ViewName = view.Name;
            ViewScale = "1:" + view.Scale;
            Selection = selection?.ToList() ?? new List<ElementId>();

            // The third tuple element is not used here; only the model category, its tag category
            // and the display title matter.
            foreach (var (category, tagCategory, _, title) in TagSceneCollector.Supported)
            {
                // Counts model instances of the category visible in this view, excluding element
                // types; a zero count makes the row show "нет на виде".
                int count = new FilteredElementCollector(doc, view.Id).OfCategory(category)
                    .WhereElementIsNotElementType().GetElementCount();
                var types = TagSceneCollector.TagTypes(doc, tagCategory).Select(TagSceneCollector.TypeKey).ToList();
                // Rules are matched by the category enum's name, the same string the row keeps as
                // Key and ToConfig writes back as Category.
                var rule = config.Categories.FirstOrDefault(r => r.Category == category.ToString());
                var row = new AutoTagCategoryRow(category.ToString(), title, count, types,
                    rule?.TagTypes ?? new List<string>());
                Categories.Add(row);
                // Any row edit, such as ticking Enabled or picking a TagType, re-evaluates
                // CanPlace, so the Place button enables or disables at once.
                row.PropertyChanged += (_, _) => PlaceCommand.NotifyCanExecuteChanged();
            }

            // Presets with blank names are dropped; if two share a name, the later one overwrites
            // the earlier in the dictionary.
            foreach (var preset in config.Presets.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                _presets[preset.Name] = preset.Settings;
            // A stored active preset that no longer exists falls back to empty, so HasActivePreset
            // starts false. The field is set directly, and RefreshPresets below raises the
            // notifications.
            _activePreset = _presets.ContainsKey(config.ActivePreset) ? config.ActivePreset : string.Empty;
            _storage = storage;
            // Runs after the rows exist, because ApplyConfig looks each row up by Key to set
            // Enabled, rotation and tag type.
            ApplyConfig(config);
            // With a non-empty selection the window starts scoped to it; otherwise the whole view
            // is used.
            ScopeSelection = Selection.Count > 0;
            RefreshPresets();
        }

        public string ViewName { get; }
        public string ViewScale { get; }

        private List<ElementId> Selection { get; }
        public bool HasSelection => Selection.Count > 0;
        public string SelectionLabel => "Выбранные (" + Selection.Count + ")";

        [ObservableProperty]
        private bool _scopeSelection;

        /// <summary>Элементы, которые маркировать; null — весь вид.</summary>
        public ICollection<ElementId> Scope => ScopeSelection ? Selection : null;

        public ObservableCollection<AutoTagCategoryRow> Categories { get; } = new ObservableCollection<AutoTagCategoryRow>();

        public IReadOnlyList<LeaderMode> LeaderModes { get; } = Enum.GetValues<LeaderMode>();

        /// <summary>
        /// Layout and filter settings mirrored one to one from AutoTagConfig by ApplyConfig and
        /// ToConfig.
        /// </summary>
        [ObservableProperty] private LeaderMode _leaderMode;
        [ObservableProperty] private double _gapMm;
        [ObservableProperty] private double _leaderAngleDeg;
        [ObservableProperty] private double _shelfMm;
        [ObservableProperty] private bool _allowTextOverlap;
        [ObservableProperty] private bool _stackBundles;
        [ObservableProperty] private bool _alignColumns;
        [ObservableProperty] private double _minLengthMm;
        [ObservableProperty] private bool _branchMode;
        [ObservableProperty] private double _spacingMm;
        [ObservableProperty] private bool _skipParallel;
        [ObservableProperty] private double _parallelGapMm;
        [ObservableProperty] private bool _skipTagged;
        [ObservableProperty] private bool _saveSnapshot;

        /// <summary>Есть что маркировать: включённая категория с типом марки.</summary>
        public bool CanPlace => Categories.Any(r => r.Enabled && !string.IsNullOrEmpty(r.TagType));

        /// <summary>
        /// Enabled only while CanPlace holds; it is re-checked through each row's PropertyChanged.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPlace))]
        private void Place() => RequestClose?.Invoke();

        /// <summary>
        /// Overwrites rows and settings from a config, used both at startup and when a preset is
        /// chosen. It does not touch ScopeSelection, Storage or the preset list.
        /// </summary>
        private void ApplyConfig(AutoTagConfig c)
        {
            foreach (var row in Categories)
            {
                var rule = c.Categories.FirstOrDefault(r => r.Category == row.Key);
                // A category with no rule in the config is switched off and not rotated.
                row.Enabled = rule?.Enabled ?? false;
                row.RotateWithComponent = rule?.RotateWithComponent ?? false;
                // Takes the first rule type that exists among the project's tag types. If none
                // does, the row keeps its current TagType, so a preset naming a missing tag type
                // leaves the previous choice in place.
                var type = rule?.TagTypes.FirstOrDefault(row.TagTypes.Contains);
                if (type != null) row.TagType = type;
            }
            LeaderMode = c.LeaderMode;
            GapMm = c.GapMm;
            LeaderAngleDeg = c.LeaderAngleDeg;
            ShelfMm = c.ShelfMm;
            AllowTextOverlap = c.AllowTextOverlap;
            StackBundles = c.StackBundles;
            AlignColumns = c.AlignColumns;
            MinLengthMm = c.MinLengthMm;
            BranchMode = c.BranchMode;
            SpacingMm = c.SpacingMm;
            SkipParallel = c.SkipParallel;
            ParallelGapMm = c.ParallelGapMm;
            SkipTagged = c.SkipTagged;
            SaveSnapshot = c.SaveSnapshot;
        }

        /// <summary>
        /// Negative distances are clamped to zero (GapMm = -2 is stored as 0); LeaderAngleDeg is
        /// written as entered. The presets are written with their stored settings, and the window's
        /// current values are not merged into them.
        /// </summary>
        public AutoTagConfig ToConfig()
        {
            return new AutoTagConfig
            {
                Categories = Categories.Select(r => new AutoTagCategoryRule
                {
                    Category = r.Key,
                    Enabled = r.Enabled,
                    TagTypes = r.RuleTypes(),
                    RotateWithComponent = r.RotateWithComponent,
                }).ToList(),
                LeaderMode = LeaderMode,
                GapMm = Math.Max(0, GapMm),
                LeaderAngleDeg = LeaderAngleDeg,
                ShelfMm = Math.Max(0, ShelfMm),
                AllowTextOverlap = AllowTextOverlap,
                StackBundles = StackBundles,
                AlignColumns = AlignColumns,
                MinLengthMm = Math.Max(0, MinLengthMm),
                BranchMode = BranchMode,
                SpacingMm = Math.Max(0, SpacingMm),
                SkipParallel = SkipParallel,
                ParallelGapMm = Math.Max(0, ParallelGapMm),
                SkipTagged = SkipTagged,
                SaveSnapshot = SaveSnapshot,
                Presets = _presets.Select(p => new AutoTagPreset { Name = p.Key, Settings = p.Value }).ToList(),
                ActivePreset = ActivePreset,
            };
        }

        /// <summary>
        /// Changing the active preset also notifies HasActivePreset and PresetTitle. SavePreset and
        /// DeletePreset are refreshed only by RefreshPresets, so each setter call here is followed
        /// by it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActivePreset), nameof(PresetTitle))]
        private string _activePreset = string.Empty;

        public ObservableCollection<AutoTagPresetItem> Presets { get; } = new ObservableCollection<AutoTagPresetItem>();

        /// <summary>
        /// Requires both a non-empty name and a matching dictionary entry, so a name just deleted
        /// from _presets no longer counts as active.
        /// </summary>
        public bool HasActivePreset => ActivePreset.Length > 0 && _presets.ContainsKey(ActivePreset);
        public string PresetTitle => HasActivePreset ? "Набор: " + ActivePreset : "Набор: —";

        /// <summary>
        /// Rebuilds the preset list sorted by name, case-insensitively in the current culture,
        /// marking only the active one. It re-raises the properties and command states that depend
        /// on the dictionary.
        /// </summary>
        private void RefreshPresets()
        {
            Presets.Clear();
            foreach (var name in _presets.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
                Presets.Add(new AutoTagPresetItem(name, name == ActivePreset));
            OnPropertyChanged(nameof(HasActivePreset));
            OnPropertyChanged(nameof(PresetTitle));
            SavePresetCommand.NotifyCanExecuteChanged();
            DeletePresetCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand]
        private void SelectPreset(string name)
        {
            // Null or unknown names are ignored, leaving the window unchanged.
            if (name == null || !_presets.TryGetValue(name, out var preset)) return;
            ApplyConfig(preset);
            ActivePreset = name;
            RefreshPresets();
        }

        [RelayCommand(CanExecute = nameof(HasActivePreset))]
        private void SavePreset() => _presets[ActivePreset] = PresetSnapshot();

        [RelayCommand]
        private void SavePresetAs(Window owner)
        {
            // Suggests "<active> (копия)" as the new name when a preset is active, and an empty
            // field otherwise.
            var dialog = new InputDialog(MessageDialog.TitleFor(CommandTitle), "Название нового набора:",
                HasActivePreset ? ActivePreset + " (копия)" : "", "Сохранить") { Owner = owner };
            if (dialog.ShowDialog() != true) return;
            // Surrounding spaces are trimmed, so "  A " and "A" are the same preset; a name that
            // is blank after trimming aborts.
            var name = dialog.Value.Trim();
            if (name.Length == 0) return;
            // An existing name is replaced only after the user confirms; declining leaves
            // everything unchanged.
            if (_presets.ContainsKey(name)
                && !MessageDialog.Ask(CommandTitle, "Набор «" + name + "» уже есть",
                    "Заменить его текущими настройками?", "Заменить"))
                return;
            _presets[name] = PresetSnapshot();
            ActivePreset = name;
            RefreshPresets();
        }

        [RelayCommand(CanExecute = nameof(HasActivePreset))]
        private void DeletePreset()
        {
            // Only the preset entry is removed; the current window values stay, and the window is
            // left with no active preset.
            if (!MessageDialog.Ask(CommandTitle, "Удалить набор «" + ActivePreset + "»?",
                    "Текущие настройки окна останутся.", "Удалить")) return;
            _presets.Remove(ActivePreset);
            ActivePreset = string.Empty;
            RefreshPresets();
        }

        /// <summary>Набор хранит только настройки, не список наборов.</summary>
        private AutoTagConfig PresetSnapshot()
        {
            // ToConfig includes every preset, and keeping that list inside each snapshot would
            // nest the presets again on every save, so it is cleared along with the active name.
            var snapshot = ToConfig();
            snapshot.Presets = new List<AutoTagPreset>();
            snapshot.ActivePreset = string.Empty;
            return snapshot;
        }

        /// <summary>
        /// Only the chosen storage returns the glyph string; the other returns empty, so exactly
        /// one of the two items is marked.
        /// </summary>
        public string ProjectCheck => Storage == AutoTagSettingsStorage.Project ? "\uE73E" : "";
        public string LocalCheck => Storage == AutoTagSettingsStorage.Local ? "\uE73E" : "";

        /// <summary>
        /// Set directly in the constructor. Afterwards StoreInProject and StoreLocally change it,
        /// and each change refreshes both marks.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProjectCheck), nameof(LocalCheck))]
        private AutoTagSettingsStorage _storage;

        [RelayCommand]
        private void StoreInProject() => Storage = AutoTagSettingsStorage.Project;

        [RelayCommand]
        private void StoreLocally() => Storage = AutoTagSettingsStorage.Local;
    }
}
