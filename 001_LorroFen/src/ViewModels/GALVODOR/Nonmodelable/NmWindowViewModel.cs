/*
 * Drives the window that calculates non-modeled elements. It loads the catalog of positions and
 * complexes through NmStore, reads pipes, ducts and insulation from the Revit document into
 * _model, and lists their systems for checking. Calculate runs NmEngine on the checked systems and
 * NmPlanner against the dummy elements already placed, then fills Results, Problems and Uncovered.
 * After the first calculation, each catalog or system edit goes through Invalidate and
 * recalculates. The tree, the editor collections and the item wrappers all write into the same
 * Catalog object, so ReplaceCatalog must rebuild them. ApplyToModel writes the plan and the manual
 * rows in one transaction, and SaveCatalogIfChanged compares serialized JSON and storage with the
 * last saved state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.Extensions;
using LorroFen.Core.Nonmodelable;
using LorroFen.Models.GALVODOR;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.GALVODOR.Nonmodelable;
using LorroFen.ViewModels.GALVODOR.Specification3;
using LorroFen.Views.Common;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// «Расчёт немоделируемых»: каталог позиций и комплектов, выбор систем, расчёт, план изменений
/// против размещённых пустышек, ручные строки и применение к модели.
/// </summary>
public sealed partial class NmWindowViewModel : ObservableObject {
    private const string Title = "Расчёт немоделируемых";

    private readonly Document _doc;
    private readonly INonModeledElementsService _elements;
    private readonly NonModeledSettingsModel _settings;
    /// <summary>
    /// Ids of the complexes shown open in the tree; the set outlives each BuildTree, so a rebuild
    /// keeps complexes open.
    /// </summary>
    private readonly HashSet<string> _expanded = new();
    /// <summary>
    /// Elements of placed manual rows removed in the window; they are deleted only by ApplyToModel
    /// and forgotten after its commit succeeds.
    /// </summary>
    private readonly List<ElementId> _deletedManual = new();
    /// <summary>
    /// Snapshot of the catalog as last loaded or saved; SaveCatalogIfChanged compares against it
    /// and this field together.
    /// </summary>
    private string _savedJson;
    private NmStorage _savedStorage;
    private NmModel _model = new();
    /// <summary>
    /// Dummy elements in the document as of the last ReadPlaced; Calculate rereads them so the plan
    /// matches the document.
    /// </summary>
    private List<NmPlacedElement> _placed = new();
    /// <summary>
    /// The last plan; ApplyToModel sends only the rows whose Change is not Same.
    /// </summary>
    private List<NmPlanRow> _plan = new();
    /// <summary>
    /// Stays false until the first Calculate; Invalidate recalculates only once it is set, so edits
    /// made before that cost nothing.
    /// </summary>
    private bool _calculated;
    /// <summary>
    /// Parameter names offered to rule editors; the constructor extends this list with the
    /// document's insulation type parameters.
    /// </summary>
    private IReadOnlyList<string> _parameters = NmParameters.Common;

    public NmWindowViewModel(Document doc, INonModeledSettingsService settingsService, INonModeledElementsService elements) {
        _doc = doc;
        _elements = elements;
        // Settings are loaded first because ReadModel passes their system parameter to the model
        // reader.
        _settings = settingsService.LoadSettings(doc);

        NmLoaded loaded = NmStore.Load(doc);
        Catalog = loaded.Catalog;
        // Assigns the backing field directly, so no property change is raised during construction.
        _storage = loaded.Storage;
        MigrationNote = loaded.Note;
        _savedJson = NmStore.Serialize(Catalog);
        // A migrated catalogue is not in its new place yet: the first save writes it.
        _savedStorage = loaded.Note == null ? loaded.Storage : (NmStorage)(-1);

        // Distinct ignores case, so a document parameter whose name differs from a common one only
        // in letter case appears once.
        _parameters = NmParameters.Common
            .Concat(NmModelReader.InsulationTypeParameters(doc))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The option with an empty value stands for the parameter chosen in the settings window;
        // its label adds that parameter's name in brackets when one is set.
        SystemParameterOptions = new List<LabeledValue<string>> {
            new(string.Empty, "Из «Настройки»" + (string.IsNullOrWhiteSpace(_settings.SystemParameter) ? string.Empty : $" ({_settings.SystemParameter})")),
            new(NmCatalog.BuiltInSystemParameter, "Имя системы Revit")
        }.Concat(NmModelReader.SystemParameterCandidates(doc).Select(n => new LabeledValue<string>(n, n))).ToList();

        // ReadModel fills Systems and ReadPlaced fills _placed; the manual rows below come from
        // _placed, so both reads must run first.
        ReadModel();
        ReadPlaced();
        // Manual rows already in the model return as placed items, so removing one later queues
        // its element for deletion.
        foreach (NmPlacedElement p in _placed.Where(p => p.Source == NmSource.Manual)) {
            ManualItems.Add(new NmManualItem(p.Item, p.TypeId, true, ManualChanged));
        }

        BuildTree();
    }

    // --- окно ---

    public Func<string?> PickImportFile { get; set; } = () => null;

    /// <summary>
    /// The view sets this and PickImportFile; the default returns null, which makes Export and
    /// Import return without doing anything.
    /// </summary>
    public Func<string?> PickExportFile { get; set; } = () => null;

    /// <summary>What the migration of the older catalogue could not carry over; null when nothing was migrated.</summary>
    public string? MigrationNote { get; }

    /// <summary>
    /// Only ReplaceCatalog swaps the whole object; every other edit changes it in place.
    /// </summary>
    public NmCatalog Catalog { get; private set; }

    // --- хранение и параметр системы ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StorageText))]
    private NmStorage _storage;

    public string StorageText => Storage == NmStorage.Project ? "Каталог хранится в проекте" : "Каталог хранится на этом компьютере";

    public IReadOnlyList<LabeledValue<string>> SystemParameterOptions { get; }

    public LabeledValue<string> SelectedSystemParameter {
        // A value that matches no option, including an empty one, shows as the first option.
        get => SystemParameterOptions.FirstOrDefault(o => o.Value == Catalog.SystemParameter) ?? SystemParameterOptions[0];
        set {
            if (value == null || value.Value == Catalog.SystemParameter) {
                return;
            }

            // The catalog is handed to NmModelReader, so the model is read again with the new
            // parameter; Invalidate then recalculates if a plan exists.
            Catalog.SystemParameter = value.Value;
            OnPropertyChanged();
            ReadModel();
            Invalidate();
        }
    }

    [RelayCommand]
    private void StoreInProject() => Storage = NmStorage.Project;

    [RelayCommand]
    private void StoreLocally() => Storage = NmStorage.Local;

    [RelayCommand]
    private void Import() {
        string? path = PickImportFile();
        if (path == null) {
            return;
        }

        try {
            // If NmStore.Import throws, ReplaceCatalog is not reached and the catalog stays as it
            // was; a note from the import replaces the default message.
            ReplaceCatalog(NmStore.Import(path, out string? note));
            Message = note ?? "Каталог загружен из файла.";
        } catch (Exception ex) {
            Message = "Каталог не загружен: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Export() {
        string? path = PickExportFile();
        if (path == null) {
            return;
        }

        NmStore.Export(Catalog, path);
        Message = "Каталог выгружен в файл.";
    }

    [RelayCommand]
    private void LoadTemplate() {
        ReplaceCatalog(NmStore.LoadTemplate());
        Message = "Каталог заменён шаблоном этого компьютера.";
    }

    [RelayCommand]
    private void SaveTemplate() {
        NmStore.SaveTemplate(Catalog);
        Message = "Каталог сохранён как шаблон для новых проектов.";
    }

    [RelayCommand]
    private void ResetToDefaults() {
        ReplaceCatalog(NmDefaults.Create().Normalize());
        Message = "Каталог заменён поставочным.";
    }

    [ObservableProperty]
    private string _message = string.Empty;

    // --- дерево каталога ---

    public ObservableCollection<NmTreeItem> Tree { get; } = new();

    [ObservableProperty]
    private NmTreeItem? _selectedTreeItem;

    /// <summary>
    /// Each change of selection rebuilds the editor collections for the new node.
    /// </summary>
    partial void OnSelectedTreeItemChanged(NmTreeItem? value) => BuildEditor();

    /// <summary>
    /// Only enabled types of the Manual method; TreeChanged and ReplaceCatalog raise it again
    /// because enabling is done from the tree.
    /// </summary>
    public IReadOnlyList<NmType> ManualTypes => Catalog.Types.Where(t => t.Method == NmMethod.Manual && t.Enabled).ToList();

    public void AddPosition(NmComplex complex) {
        NmType type = new() { Name = "Новая позиция", Method = NmMethod.ByInsulation, ComplexId = complex.Id };
        Catalog.Types.Add(type);
        // The complex is opened first, because Select finds the new position only if its row is in
        // the tree.
        _expanded.Add(complex.Id);
        Select(type);
    }

    public void NewPlain(NmMethod method) {
        // Only a ByInsulation position gets its own rule; BuildEditor shows a rule editor for a
        // loose ByInsulation type that has OwnRule set.
        NmType type = new() {
            Name = method switch {
                NmMethod.PipeFixtures => "Крепления для трубопроводов",
                NmMethod.DuctFixtures => "Крепления для воздуховодов",
                NmMethod.Paint => "Окраска",
                NmMethod.ByInsulation => "Материал по изоляции",
                _ => "Новая позиция"
            },
            Method = method,
            OwnRule = method == NmMethod.ByInsulation ? new NmRule() : null
        };
        Catalog.Types.Add(type);
        Select(type);
    }

    public void NewComplex(NmComplexKind kind) {
        NmComplex complex = new() { Kind = kind, Name = kind == NmComplexKind.Insulation ? "Новый комплект изоляции" : "Новый комплект огнезащиты" };
        Catalog.Complexes.Add(complex);
        Select(complex);
    }

    /// <summary>
    /// Select rebuilds the tree, so the copy appears, becomes the selection and triggers
    /// Invalidate.
    /// </summary>
    public void DuplicateComplex(NmComplex complex) => Select(Catalog.DuplicateComplex(complex));

    public void DuplicateType(NmType type) => Select(Catalog.DuplicateType(type));

    /// <summary>Удаляет комплект вместе с его позициями — после вопроса.</summary>
    public void DeleteComplex(NmComplex complex) {
        // The count is taken before asking so the dialog can say how many positions will go; with
        // none, the detail line is empty.
        int count = Catalog.TypesOf(complex).Count();
        if (!MessageDialog.Ask(Title, $"Удалить комплект «{complex.Name}»?",
                count > 0 ? $"Вместе с ним удалятся его позиции: {count}." : string.Empty, "Удалить", "Отмена")) {
            return;
        }

        // The positions are removed by the complex's id before the complex itself.
        Catalog.Types.RemoveAll(t => t.ComplexId == complex.Id);
        Catalog.Complexes.Remove(complex);
        // Clearing the selection first empties the editor, which may still show rows of the
        // deleted node.
        SelectedTreeItem = null;
        BuildTree();
        Invalidate();
    }

    public void DeleteType(NmType type) {
        if (!MessageDialog.Ask(Title, $"Удалить позицию «{type.Name}»?", string.Empty, "Удалить", "Отмена")) {
            return;
        }

        Catalog.Types.Remove(type);
        SelectedTreeItem = null;
        BuildTree();
        Invalidate();
    }

    public void MoveToComplex(NmType type, string? complexId) {
        // The target is opened so Select can find the moved type in the tree; a null id adds
        // nothing to open.
        Catalog.MoveToComplex(type, complexId);
        if (complexId != null) {
            _expanded.Add(complexId);
        }

        Select(type);
    }

    /// <summary>
    /// Refreshes everything derived from the old catalog: bindings, the selection whose nodes
    /// belonged to it, the model read, the tree and, once calculated, the plan.
    /// </summary>
    private void ReplaceCatalog(NmCatalog catalog) {
        Catalog = catalog;
        OnPropertyChanged(nameof(Catalog));
        OnPropertyChanged(nameof(SelectedSystemParameter));
        OnPropertyChanged(nameof(ManualTypes));
        SelectedTreeItem = null;
        ReadModel();
        BuildTree();
        Invalidate();
    }

    private void Select(object node) {
        BuildTree();
        // Matches by reference because tree items wrap the catalog's own objects; a node hidden in
        // a closed complex leaves the selection null.
        SelectedTreeItem = Tree.FirstOrDefault(i => ReferenceEquals(i.Type, node) || ReferenceEquals(i.Complex, node));
        Invalidate();
    }

    /// <summary>
    /// Builds a flat list: a section header per complex kind, each complex, and its positions only
    /// when open, then loose positions under NmTreeItem.GroupOf headers.
    /// </summary>
    private void BuildTree() {
        // Keeps the selected catalog object, not the tree item, because Clear drops every item;
        // the match afterwards is again by reference.
        object? selected = (object?)SelectedTreeItem?.Type ?? SelectedTreeItem?.Complex;
        Tree.Clear();
        foreach (var (kind, title) in new[] { (NmComplexKind.Insulation, "Комплекты изоляции"), (NmComplexKind.FireProtection, "Комплекты огнезащиты") }) {
            List<NmComplex> complexes = Catalog.Complexes.Where(c => c.Kind == kind).ToList();
            // A kind with no complexes gets no section header.
            if (complexes.Count == 0) {
                continue;
            }

            Tree.Add(NmTreeItem.Section(title));
            foreach (NmComplex complex in complexes) {
                List<NmType> types = Catalog.TypesOf(complex).ToList();
                bool expanded = _expanded.Contains(complex.Id);
                Tree.Add(NmTreeItem.ForComplex(complex, types.Count, expanded, Toggle, TreeChanged));
                if (expanded) {
                    foreach (NmType type in types) {
                        Tree.Add(NmTreeItem.ForType(type, true, complex.Enabled, TreeChanged));
                    }
                }
            }
        }

        foreach (IGrouping<string, NmType> group in Catalog.Types.Where(t => t.ComplexId == null).GroupBy(NmTreeItem.GroupOf)) {
            Tree.Add(NmTreeItem.Section(group.Key));
            foreach (NmType type in group) {
                Tree.Add(NmTreeItem.ForType(type, false, true, TreeChanged));
            }
        }

        if (selected != null) {
            SelectedTreeItem = Tree.FirstOrDefault(i => ReferenceEquals(i.Type, selected) || ReferenceEquals(i.Complex, selected));
        }
    }

    private void Toggle(NmTreeItem item) {
        // Remove returns false when the id was absent, so one call flips the state: open complexes
        // close and closed ones open.
        if (!_expanded.Remove(item.Complex.Id)) {
            _expanded.Add(item.Complex.Id);
        }

        BuildTree();
    }

    private void TreeChanged(NmTreeItem item) {
        // A complex switched on or off changes how its positions read.
        if (item.IsComplex) {
            // ToList copies the rows first because the loop replaces items in Tree; each child row
            // is rebuilt with the complex's new Enabled value.
            foreach (NmTreeItem child in Tree.Where(i => i.Type?.ComplexId == item.Complex.Id).ToList()) {
                Tree[Tree.IndexOf(child)] = NmTreeItem.ForType(child.Type, true, item.Complex.Enabled, TreeChanged);
            }
        }

        // Enabling or disabling a manual type changes ManualTypes.
        OnPropertyChanged(nameof(ManualTypes));
        Invalidate();
    }

    // --- редактор выбранного узла ---

    public NmType? SelectedType => SelectedTreeItem?.Type;

    public NmComplex? SelectedComplex => SelectedTreeItem?.Complex;

    [ObservableProperty]
    private NmRuleEditor? _ruleEditor;

    public ObservableCollection<NmNormItem> Norms { get; } = new();

    public ObservableCollection<NmBasisItem> BasisItems { get; } = new();

    public ObservableCollection<NmPipeStepItem> PipeSteps { get; } = new();

    public ObservableCollection<NmConditionItem> Exclusions { get; } = new();

    public bool IsPipeFixtures => SelectedType?.Method == NmMethod.PipeFixtures;

    public bool IsDuctFixtures => SelectedType?.Method == NmMethod.DuctFixtures;

    public bool IsPaint => SelectedType?.Method == NmMethod.Paint;

    public bool IsByInsulation => SelectedType?.Method == NmMethod.ByInsulation;

    /// <summary>Упаковки позиции: «0,8; 2,6».</summary>
    public string Packs {
        get => SelectedType == null ? string.Empty : Numbers.FormatList(SelectedType.Packs);
        set {
            if (SelectedType == null) {
                return;
            }

            SelectedType.Packs = Numbers.ParseList(value);
            OnPropertyChanged();
            Invalidate();
        }
    }

    /// <summary>
    /// Clears every editor collection first, so a section row or an empty selection leaves a blank
    /// editor. A complex shows only its rule; a position shows its own rule when it has one, plus
    /// its norms, basis, pipe steps and exclusions.
    /// </summary>
    private void BuildEditor() {
        Norms.Clear();
        BasisItems.Clear();
        PipeSteps.Clear();
        Exclusions.Clear();
        RuleEditor = null;
        NmType? type = SelectedType;
        if (SelectedComplex != null) {
            RuleEditor = new NmRuleEditor(Catalog, SelectedComplex.Rule, true, Invalidate, Find, _parameters);
        } else if (type != null) {
            if (type.Method == NmMethod.ByInsulation && type.ComplexId == null && type.OwnRule != null) {
                RuleEditor = new NmRuleEditor(Catalog, type.OwnRule, true, Invalidate, Find, _parameters);
            }

            foreach (NmNorm norm in type.Norms) {
                Norms.Add(NormItem(type, norm));
            }

            foreach (NmBasis basis in type.Basis) {
                BasisItems.Add(BasisItem(basis));
            }

            foreach (NmPipeFixtureStep step in type.PipeFixtures) {
                PipeSteps.Add(PipeStepItem(step));
            }

            foreach (NmCondition c in type.Exclusions) {
                Exclusions.Add(ExclusionItem(c));
            }
        }

        // These properties are computed from SelectedTreeItem, so they are raised by hand after
        // the editor is rebuilt.
        OnPropertyChanged(nameof(SelectedType));
        OnPropertyChanged(nameof(SelectedComplex));
        OnPropertyChanged(nameof(IsPipeFixtures));
        OnPropertyChanged(nameof(IsDuctFixtures));
        OnPropertyChanged(nameof(IsPaint));
        OnPropertyChanged(nameof(IsByInsulation));
        OnPropertyChanged(nameof(Packs));
    }

    /// <summary>
    /// Captures the type it was built for, while the other builders remove from whatever type is
    /// selected when the remove runs. Each remove callback keeps the model list and the editor list
    /// in step.
    /// </summary>
    private NmNormItem NormItem(NmType type, NmNorm norm) =>
        new(type, norm, Invalidate, item => { type.Norms.Remove(item.Model); Norms.Remove(item); Invalidate(); });

    private NmBasisItem BasisItem(NmBasis basis) =>
        new(basis, Invalidate, item => { SelectedType?.Basis.Remove(item.Model); BasisItems.Remove(item); });

    private NmPipeStepItem PipeStepItem(NmPipeFixtureStep step) =>
        new(step, Invalidate, item => { SelectedType?.PipeFixtures.Remove(item.Model); PipeSteps.Remove(item); Invalidate(); });

    private NmConditionItem ExclusionItem(NmCondition c) =>
        new(c, Invalidate, item => { SelectedType?.Exclusions.Remove(item.Model); Exclusions.Remove(item); Invalidate(); });

    [RelayCommand]
    private void AddNorm() {
        if (SelectedType == null) {
            return;
        }

        NmNorm norm = new(NmWhere.Pipes, NmBase.Length, 0);
        SelectedType.Norms.Add(norm);
        Norms.Add(NormItem(SelectedType, norm));
        Invalidate();
    }

    [RelayCommand]
    private void AddBasis() {
        if (SelectedType == null) {
            return;
        }

        NmBasis basis = new();
        SelectedType.Basis.Add(basis);
        BasisItems.Add(BasisItem(basis));
    }

    [RelayCommand]
    private void AddPipeStep() {
        if (SelectedType == null) {
            return;
        }

        NmPipeFixtureStep step = new();
        SelectedType.PipeFixtures.Add(step);
        PipeSteps.Add(PipeStepItem(step));
    }

    [RelayCommand]
    private void AddExclusion() {
        if (SelectedType == null) {
            return;
        }

        // A new exclusion tests the parameter «Тип» with an empty value, for the user to fill in.
        NmCondition c = new("Тип", NmOp.Contains, string.Empty);
        SelectedType.Exclusions.Add(c);
        Exclusions.Add(ExclusionItem(c));
    }

    /// <summary>Что правило ловит в модели: тип изоляции, объём и кто забрал его раньше.</summary>
    private IEnumerable<NmFoundType> Find(NmRule rule) =>
        NmEngine.Catch(Catalog, _model, rule).Select(c => new NmFoundType {
            Name = c.OnDuct ? c.TypeName + " (воздуховоды)" : c.TypeName,
            Amount = c.OnDuct ? $"{Numbers.Format(c.AreaM2)} м²" : $"{Numbers.Format(c.LengthM)} м",
            TakenBy = c.TakenBy
        });

    // --- системы и расчёт ---

    public ObservableCollection<NmSystemItem> Systems { get; } = new();

    public ObservableCollection<NmResultRow> Results { get; } = new();

    public ObservableCollection<string> Problems { get; } = new();

    public ObservableCollection<NmUncovered> Uncovered { get; } = new();

    public void SetSystemsChecked(IEnumerable<NmSystemItem> items, bool value) {
        // ToList takes the items before any change. A section item also sets every system of its
        // group, and Invalidate runs once after all items are set.
        foreach (NmSystemItem item in items.ToList()) {
            if (item.IsSection) {
                foreach (NmSystemItem system in Systems.Where(s => s.IsSystem && s.Group == item.Name)) {
                    system.SetChecked(value);
                }
            }

            item.SetChecked(value);
        }

        Invalidate();
    }

    private HashSet<string> CheckedSystems() =>
        Systems.Where(s => s.IsSystem && s.IsChecked).Select(s => s.Name == NoSystem ? string.Empty : s.Name).ToHashSet();

    private const string NoSystem = "(без системы)";

    private void ReadModel() {
        _model = NmModelReader.Read(_doc, Catalog, _settings.SystemParameter);
        // Counts elements per system name across pipes, ducts and insulation, puts empty names
        // under NoSystem and sorts by name, ignoring case. Example: two pipes and one insulation
        // in «Т1» give («Т1», 3).
        List<(string Name, int Count)> found = _model.Pipes.Select(p => p.System)
            .Concat(_model.Ducts.Select(d => d.System))
            .Concat(_model.Insulations.Select(i => i.System))
            .GroupBy(s => s.Length == 0 ? NoSystem : s)
            .Select(g => (Name: g.Key, Count: g.Count()))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The same systems as shown: the list (and its selection) stays as it is.
        if (found.SequenceEqual(Systems.Where(s => s.IsSystem).Select(s => (s.Name, s.Count)))) {
            return;
        }

        // Remembers what was unchecked, not what was checked, so systems that are new to the list
        // come in checked.
        HashSet<string> unchecked_ = Systems.Where(s => s.IsSystem && !s.IsChecked).Select(s => s.Name).ToHashSet();
        Systems.Clear();
        foreach (IGrouping<string, (string Name, int Count)> group in found.GroupBy(s => GroupOf(s.Name))) {
            Systems.Add(NmSystemItem.Section(group.Key));
            foreach ((string name, int count) in group) {
                // Checking or unchecking a system recalculates through Invalidate.
                NmSystemItem item = NmSystemItem.ForSystem(name, group.Key, count, _ => Invalidate());
                item.SetChecked(!unchecked_.Contains(name));
                Systems.Add(item);
            }
        }
    }

    /// <summary>Папка системы — её буквенный префикс: «Т1», «Т2» → «Т».</summary>
    private static string GroupOf(string system) {
        if (system == NoSystem) {
            return NoSystem;
        }

        // Takes the leading run of non-digits and trims separators. «Т1» and «Т-12» both give «Т»;
        // a name that starts with a digit, such as «1», has an empty prefix and becomes its own
        // group.
        string prefix = Regex.Match(system, @"^\D*").Value.Trim(' ', '-', '.', '_');
        return prefix.Length > 0 ? prefix : system;
    }

    private void ReadPlaced() {
        FamilySymbolInfo? symbol = NmPlacement.ResolveSymbol(_doc, _elements, _settings);
        _placed = NmPlacement.ReadPlaced(_doc, _elements, symbol?.Id, _settings);
    }

    /// <summary>Любая правка каталога или систем: рассчитанный план устарел — пересчёт, если он уже был.</summary>
    private void Invalidate() {
        if (_calculated) {
            Calculate();
        }
    }

    [RelayCommand]
    private void Calculate() {
        // Rereads the model and the placed elements, so the plan compares against the document as
        // it stands now, for example right after an apply.
        ReadModel();
        ReadPlaced();
        HashSet<string> systems = CheckedSystems();
        NmCalculation calculation = NmEngine.Calculate(Catalog, _model, systems);
        // The planner sets each row's change against what is placed; rows marked NmChange.Same
        // need no work when applying.
        _plan = NmPlanner.Plan(calculation, _placed.Select(p => p.ToPlaced()), Catalog, systems);
        _calculated = true;

        Results.Clear();
        foreach (NmPlanRow row in _plan) {
            Results.Add(new NmResultRow(row, Catalog.FindType(row.TypeId)));
        }

        Problems.Clear();
        foreach (NmProblem p in calculation.Problems) {
            // A problem whose type is not in the catalog shows an empty name before the comma.
            Problems.Add($"{Catalog.FindType(p.TypeId)?.Name}, {(p.System.Length == 0 ? NoSystem : p.System)}: {p.Text}");
        }

        Uncovered.Clear();
        foreach (NmUncovered u in NmEngine.Uncovered(Catalog, _model, systems)) {
            Uncovered.Add(u);
        }

        // HasPending reads Results, which were just replaced.
        OnPropertyChanged(nameof(HasPending));
    }

    // --- ручные строки ---

    public ObservableCollection<NmManualItem> ManualItems { get; } = new();

    [RelayCommand]
    private void AddManual() => ManualItems.Add(new NmManualItem(new ManualItemModel(), string.Empty, false, ManualChanged));

    [RelayCommand]
    private void AddManualFromCatalog(NmType type) {
        // Copies the type's fields into a new row and keeps its id; a type without a mass gives 0.
        ManualItems.Add(new NmManualItem(new ManualItemModel {
            Description = type.Name,
            Mark = type.Mark,
            Article = type.Code,
            Manufacturer = type.Maker,
            Unit = type.Unit,
            Mass = type.Mass ?? 0,
            Note = type.Note
        }, type.Id, false, ManualChanged));
        OnPropertyChanged(nameof(HasPending));
    }

    [RelayCommand]
    private void RemoveManual(NmManualItem item) {
        // A placed row only queues its element for deletion at apply; a row that was never placed
        // simply disappears.
        if (item.IsPlaced) {
            _deletedManual.Add(item.ElementId);
        }

        ManualItems.Remove(item);
        OnPropertyChanged(nameof(HasPending));
    }

    private void ManualChanged() => OnPropertyChanged(nameof(HasPending));

    // --- применение ---

    public bool HasPending => PendingSummary().Count > 0;

    /// <summary>Позиции, которые ещё не попали в модель.</summary>
    public List<string> PendingSummary() {
        List<string> pending = new();
        foreach (NmResultRow row in Results.Where(r => r.IsPending)) {
            pending.Add($"{row.Name} ({(row.System.Length == 0 ? NoSystem : row.System)}) — {row.Status.ToLowerInvariant()}");
        }

        // A blank row that was never placed is not counted, so adding an empty line does not make
        // the window report pending work.
        foreach (NmManualItem item in ManualItems.Where(i => i.IsPending && !(i.Item.IsEmpty && !i.IsPlaced))) {
            pending.Add($"{(item.Description.Length > 0 ? item.Description : "Ручная строка")} — {item.StatusText.ToLowerInvariant()}");
        }

        if (_deletedManual.Count > 0) {
            pending.Add($"Удалённые ручные строки: {_deletedManual.Count}");
        }

        return pending;
    }

    [RelayCommand]
    private void Apply() => ApplyToModel();

    /// <summary>Размещает, обновляет и удаляет пустышки по плану и ручным строкам. False — не применено.</summary>
    public bool ApplyToModel() {
        // The symbol is checked outside the transaction; without one nothing is applied, and the
        // message shows the reason if one was given.
        FamilySymbolInfo? symbol = NmPlacement.EnsureSymbol(_doc, _elements, _settings, out string? problem);
        if (symbol == null) {
            Message = problem ?? string.Empty;
            return false;
        }

        // Apply works from _plan, so a first calculation runs if none has run yet.
        if (!_calculated) {
            Calculate();
        }

        NmApplyReport report = new();
        using (Transaction transaction = new(_doc, "LorroFen: расчёт немоделируемых")) {
            transaction.Start();
            try {
                // Placed elements keyed by id, so ApplyPlan can find what to update or delete.
                Dictionary<long, NmPlacedElement> placed = _placed.ToDictionary(p => (long)p.Id.ToInt());
                NmPlacement.ApplyPlan(_doc, _elements, symbol.Id, _settings, Catalog,
                    _plan.Where(r => r.Change != NmChange.Same).ToList(), placed, report);
                NmPlacement.ApplyManual(_doc, _elements, symbol.Id, _settings,
                    ManualItems.Where(i => i.IsPending).Select(i => new NmManualRow { Item = i.Item, TypeId = i.TypeId }).ToList(),
                    _deletedManual, report);
                // Placed elements are read again after both writes, so pinning also covers the
                // elements just created.
                NmPlacement.PinPlaced(_doc, NmPlacement.ReadPlaced(_doc, _elements, symbol.Id, _settings), _settings);
                transaction.Commit();
            } catch (Exception ex) {
                // Any exception undoes all changes of this apply, and the return before the
                // cleanup below keeps the deletion queue for another try.
                transaction.RollBack();
                Message = "Не применено: " + ex.Message;
                return false;
            }
        }

        _deletedManual.Clear();
        // Only rows whose item now reports that it is placed are marked in the window.
        foreach (NmManualItem item in ManualItems.Where(i => i.IsPending && i.Item.IsPlaced)) {
            item.MarkPlaced();
        }

        // The recalculation rereads the document after the commit, so the results reflect the
        // applied state.
        Calculate();
        Message = "Применено: " + report + (report.Problems.Count > 0 ? ".\n" + string.Join("\n", report.Problems) : ".");
        // The changes stay committed even when false is returned; false here means that some rows
        // reported problems.
        return report.Problems.Count == 0;
    }

    /// <summary>Сохраняет каталог, если он изменился или сменилось место хранения.</summary>
    public void SaveCatalogIfChanged() {
        // Comparing serialized text catches any edit inside the catalog, including edits that
        // raised no notification.
        string json = NmStore.Serialize(Catalog);
        if (json == _savedJson && Storage == _savedStorage) {
            return;
        }

        NmStore.Save(_doc, Catalog, Storage);
        _savedJson = json;
        _savedStorage = Storage;
    }
}
