/*
 * Edits the settings that control how system names are built and written to elements, and shows
 * how many elements in the chosen scope carry the target parameter. The constructor loads and
 * normalises the saved settings, copies them into observable fields and the rule and keyword
 * tables, builds the three option lists and collects the scope once. Changing the scope
 * re-collects elements and recounts, while changing the target parameter only recounts. Probe runs
 * SystemNameBuilder on comma-separated names with the settings from ToSettings and marks the rules
 * it used. SaveSettings stores a given settings object in the currently chosen storage and reports
 * failures as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.SystemName;
using LorroFen.Services.MEP;
using LorroFen.ViewModels.GALVODOR.Specification3;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// Окно «Имя системы»: область, источник имён, параметр для записи, таблица систем,
    /// ключевые слова вложенных деталей ВК и проба на введённых именах.
    /// </summary>
    public sealed partial class SetSystemNameViewModel : ObservableObject
    {
        /// <summary>
        /// Document, selection and active view are fixed at construction; RefreshScope passes them
        /// to the service each time the scope changes.
        /// </summary>
        private readonly Document _doc;
        private readonly ICollection<ElementId> _selection;
        private readonly ElementId _activeViewId;
        private readonly ISetSystemNameService _service;
        private readonly ISetSystemNameSettingsService _settingsService;

        [ObservableProperty] private SystemNameScope _scope;
        [ObservableProperty] private SystemNameSource _source;
        [ObservableProperty] private SystemNameSettingsStorage _storage;
        [ObservableProperty] private string _sourceParameterName;
        [ObservableProperty] private string _targetParameterName;
        [ObservableProperty] private bool _dropUnknownSystems;
        [ObservableProperty] private bool _stripTrailingNumber;
        [ObservableProperty] private string _separator;
        [ObservableProperty] private string _newKeyword = "";
        [ObservableProperty] private string _probeText = "";
        [ObservableProperty] private string _probeValue = "";
        /// <summary>
        /// ScopeCount and TargetCount feed ScopeText, and their change hooks raise its
        /// notification.
        /// </summary>
        [ObservableProperty] private int _scopeCount;
        [ObservableProperty] private int _targetCount;

        public SetSystemNameViewModel(Document doc, ICollection<ElementId> selection, ElementId activeViewId,
            ISetSystemNameService service, ISetSystemNameSettingsService settingsService)
        {
            _doc = doc;
            _selection = selection;
            _activeViewId = activeViewId;
            _service = service;
            _settingsService = settingsService;

            // Build assumes Normalize has run: rules without a prefix are gone, names are trimmed.
            var settings = settingsService.Load(doc).Normalize();
            // Backing fields are set directly so the generated change hooks don't run before the
            // option lists exist, since those hooks mark options and call the service.
            // RefreshScope runs once at the end instead.
            _scope = settings.Scope;
            _source = settings.Source;
            // Storage comes from the settings service, not from the loaded settings object.
            _storage = settingsService.StorageOf(doc);
            _sourceParameterName = settings.SourceParameterName;
            _targetParameterName = settings.TargetParameterName;
            _dropUnknownSystems = settings.DropUnknownSystems;
            _stripTrailingNumber = settings.StripTrailingNumber;
            _separator = settings.Separator;

            foreach (var rule in settings.Systems)
                Rules.Add(new SystemRuleItem { Prefix = rule.Prefix, Pair = rule.Pair });
            // Numbers and move flags are set once all loaded rules are in.
            Renumber();
            foreach (var keyword in settings.PlumbingNestedKeywords)
                Keywords.Add(new KeywordItem(keyword));

            // Each tuple is a label, a value and an optional hint. The current value and a setter
            // that assigns the property are passed along, so the property's change hook marks the
            // chosen option.
            ScopeOptions = SpecOptions.Create(
                new[]
                {
                    ("Вся модель", SystemNameScope.Model, (string?)null),
                    ("Активный вид", SystemNameScope.ActiveView, null),
                    ("Выделенное", SystemNameScope.Selection, null)
                }, _scope, v => Scope = v);
            SourceOptions = SpecOptions.Create(
                new[]
                {
                    ("Имя системы", SystemNameSource.Name, (string?)null),
                    ("Сокращение", SystemNameSource.Abbreviation, null),
                    ("Параметр", SystemNameSource.Parameter, "Имена берутся из текстового параметра элемента")
                }, _source, v => Source = v);
            StorageOptions = SpecOptions.Create(
                new[]
                {
                    ("В проекте", SystemNameSettingsStorage.Project, (string?)null),
                    ("На этом компьютере", SystemNameSettingsStorage.Local, null)
                }, _storage, v => Storage = v);

            RefreshScope();
        }

        public ObservableCollection<SpecOption<SystemNameScope>> ScopeOptions { get; }
        public ObservableCollection<SpecOption<SystemNameSource>> SourceOptions { get; }
        public ObservableCollection<SpecOption<SystemNameSettingsStorage>> StorageOptions { get; }

        public ObservableCollection<SystemRuleItem> Rules { get; } = new ObservableCollection<SystemRuleItem>();
        public ObservableCollection<KeywordItem> Keywords { get; } = new ObservableCollection<KeywordItem>();
        public ObservableCollection<ProbeStep> ProbeSteps { get; } = new ObservableCollection<ProbeStep>();

        /// <summary>Элементы выбранной области; их получит запись или очистка.</summary>
        public IList<Element> ScopeElements { get; private set; } = new List<Element>();

        /// <summary>Текстовые параметры, которые можно записать у элементов области.</summary>
        public ObservableCollection<string> TargetParameters { get; } = new ObservableCollection<string>();

        /// <summary>Окно закрыто кнопкой «Очистить»: параметр очищается, а не заполняется.</summary>
        public bool IsClearMode { get; set; }

        /// <summary>
        /// Notified from OnSourceChanged, since it has no backing field of its own.
        /// </summary>
        public bool IsParameterSource => Source == SystemNameSource.Parameter;

        public string ScopeText => $"Элементов в области: {ScopeCount}, с параметром «{TargetParameterName}»: {TargetCount}";

        /// <summary>
        /// Re-marks the chosen option and re-collects the scope, which also rebuilds the parameter
        /// list and both counts.
        /// </summary>
        partial void OnScopeChanged(SystemNameScope value)
        {
            SpecOptions.Mark(ScopeOptions, value);
            RefreshScope();
        }

        partial void OnSourceChanged(SystemNameSource value)
        {
            SpecOptions.Mark(SourceOptions, value);
            OnPropertyChanged(nameof(IsParameterSource));
        }

        partial void OnStorageChanged(SystemNameSettingsStorage value) => SpecOptions.Mark(StorageOptions, value);

        partial void OnTargetParameterNameChanged(string value)
        {
            // A null name is counted as an empty one.
            TargetCount = _service.CountWithParameter(ScopeElements, value ?? "");
            OnPropertyChanged(nameof(ScopeText));
        }

        partial void OnScopeCountChanged(int value) => OnPropertyChanged(nameof(ScopeText));

        partial void OnTargetCountChanged(int value) => OnPropertyChanged(nameof(ScopeText));

        private void RefreshScope()
        {
            // ScopeElements is replaced before counting, because both counts and the parameter
            // list are taken from it.
            ScopeElements = _service.Collect(_doc, Scope, _activeViewId, _selection);
            ScopeCount = ScopeElements.Count;
            TargetParameters.Clear();
            foreach (var name in _service.WritableTextParameters(ScopeElements))
                TargetParameters.Add(name);
            TargetCount = _service.CountWithParameter(ScopeElements, TargetParameterName ?? "");
        }

        // ── Таблица систем ──────────────────────────────────────────
        [RelayCommand]
        private void AddRule()
        {
            Rules.Add(new SystemRuleItem());
            Renumber();
        }

        [RelayCommand]
        private void RemoveRule(SystemRuleItem item)
        {
            // Renumbers only when the row was actually in the table; a null or unknown item does
            // nothing.
            if (item != null && Rules.Remove(item)) Renumber();
        }

        [RelayCommand]
        private void MoveRuleUp(SystemRuleItem item) => Move(item, -1);

        [RelayCommand]
        private void MoveRuleDown(SystemRuleItem item) => Move(item, 1);

        private void Move(SystemRuleItem item, int step)
        {
            var index = Rules.IndexOf(item);
            var target = index + step;
            // Moving the first row up, the last row down, or an item not in the table is ignored.
            if (index < 0 || target < 0 || target >= Rules.Count) return;
            Rules.Move(index, target);
            Renumber();
        }

        private void Renumber()
        {
            // Numbers start at 1. The first row can't move up and the last can't move down, so a
            // single row can do neither.
            for (var i = 0; i < Rules.Count; i++)
            {
                Rules[i].Number = i + 1;
                Rules[i].CanMoveUp = i > 0;
                Rules[i].CanMoveDown = i < Rules.Count - 1;
            }
        }

        // ── Ключевые слова вложенных деталей ВК ─────────────────────
        [RelayCommand]
        private void AddKeyword()
        {
            // Text is trimmed, and empty text or a keyword already present in any letter case is
            // ignored. The input box is cleared only after a keyword is added.
            var value = (NewKeyword ?? "").Trim();
            if (value.Length == 0 || Keywords.Any(k => string.Equals(k.Value, value, StringComparison.OrdinalIgnoreCase)))
                return;
            Keywords.Add(new KeywordItem(value));
            NewKeyword = "";
        }

        [RelayCommand]
        private void RemoveKeyword(KeywordItem item)
        {
            if (item != null) Keywords.Remove(item);
        }

        // ── Проба: имена через запятую → что будет записано ─────────
        [RelayCommand]
        private void Probe()
        {
            // Each comma-separated piece is passed untrimmed. The settings come from the current
            // form through ToSettings, so unsaved edits are what get tested.
            var result = SystemNameBuilder.Build((ProbeText ?? "").Split(','), ToSettings());
            ProbeSteps.Clear();
            foreach (var step in result.Steps)
                ProbeSteps.Add(new ProbeStep(step.Kind, step.Text));
            ProbeValue = result.Value;
            // Rows are numbered after Normalize drops empty ones, so a row's index is looked up
            // among the rows that keep a prefix or a pair.
            var kept = Rules.Where(r => (r.Prefix ?? "").Trim().Length > 0 || (r.Pair ?? "").Trim().Length > 0).ToList();
            // A row that is not in kept gets -1 from IndexOf.
            foreach (var rule in Rules)
                rule.IsUsed = result.UsedRules.Contains(kept.IndexOf(rule));
        }

        public SetSystemNameSettings ToSettings()
        {
            // Built from the current form state with the current version number. Normalize is
            // applied to the result, as it is to the loaded settings in the constructor.
            return new SetSystemNameSettings
            {
                Version = SetSystemNameSettings.CurrentVersion,
                Scope = Scope,
                Source = Source,
                SourceParameterName = SourceParameterName,
                TargetParameterName = TargetParameterName,
                Systems = Rules.Select(r => new SystemRule { Prefix = r.Prefix, Pair = r.Pair }).ToList(),
                DropUnknownSystems = DropUnknownSystems,
                StripTrailingNumber = StripTrailingNumber,
                Separator = Separator,
                PlumbingNestedKeywords = Keywords.Select(k => k.Value).ToList()
            }.Normalize();
        }

        /// <summary>Сохраняет настройки; null — сохранено, иначе текст ошибки.</summary>
        public string? SaveSettings(SetSystemNameSettings settings)
        {
            // Storage is the form's current choice, not a field of the settings object; any
            // exception becomes its message.
            try
            {
                _settingsService.Save(_doc, settings, Storage);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
