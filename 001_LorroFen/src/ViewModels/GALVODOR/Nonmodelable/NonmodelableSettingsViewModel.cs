/*
 * Edits NonModeledSettingsModel: which family type serves as the dummy, the workset, pinning, how
 * family fields map, and where the settings are stored. Category, family and symbol selections
 * cascade. Each change refills the next list and, unless Reload is running, writes the name into
 * Settings and picks a default below it. Reload rebuilds the lists from the document and selects
 * again what Settings points to, with _loading keeping Settings unchanged meanwhile. IsDirty
 * compares serialized Settings and Storage with the last saved snapshot, and UpdateState takes the
 * checks from NmFamily.Check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.GALVODOR;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.GALVODOR.Nonmodelable;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// «Настройка»: семейство-пустышка (категория → семейство → типоразмер, или семейство LorroFen,
/// или файл), рабочий набор, закрепление, графы семейства и «Параметры спецификации», место
/// хранения.
/// </summary>
public sealed partial class NonmodelableSettingsViewModel : ObservableObject {
    private readonly Document _doc;
    private readonly INonModeledSettingsService _settingsService;
    private readonly INonModeledElementsService _elements;
    private string _savedJson;
    private NonModeledSettingsStorage _savedStorage;
    /// <summary>
    /// True only inside Reload; the selection handlers then refill lists without writing names into
    /// Settings or choosing defaults.
    /// </summary>
    private bool _loading;

    public NonmodelableSettingsViewModel(Document doc, INonModeledSettingsService settingsService, INonModeledElementsService elements) {
        _doc = doc;
        _settingsService = settingsService;
        _elements = elements;
        Settings = settingsService.LoadSettings(doc);
        // Storage and its saved copy start equal, so a freshly opened window is not dirty.
        _storage = _savedStorage = settingsService.StorageOf(doc);
        _savedJson = Json(Settings);
        // The rows are built before Reload, which refreshes them through MappingChanged.
        MappingRows = NmFamilyField.All.Select(f => new NmMappingRow(this, f)).ToList();
        Reload();
    }

    /// <summary>A successful save from the window's button: the window closes.</summary>
    public event Action Saved;

    /// <summary>Picks an .rfa file; the window leaves the default file dialog in place.</summary>
    public Func<string?> PickFamilyFile { get; set; } = () => {
        Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "Семейство Revit (*.rfa)|*.rfa", Title = "Семейство немоделируемых элементов" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    public NonModeledSettingsModel Settings { get; }

    public IReadOnlyList<NmMappingRow> MappingRows { get; }

    public ObservableCollection<string> FamilyParameters { get; } = new();

    /// <summary>
    /// Serializes Settings on each read; UpdateState and Save raise it by hand.
    /// </summary>
    public bool IsDirty => Json(Settings) != _savedJson || Storage != _savedStorage;

    [ObservableProperty]
    private string _message = string.Empty;

    // --- семейство ---

    public ObservableCollection<CategoryInfo> Categories { get; } = new();

    public ObservableCollection<FamilyInfo> Families { get; } = new();

    public ObservableCollection<FamilySymbolInfo> Symbols { get; } = new();

    [ObservableProperty]
    private CategoryInfo? _selectedCategory;

    [ObservableProperty]
    private FamilyInfo? _selectedFamily;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSymbol))]
    private FamilySymbolInfo? _selectedSymbol;

    public bool HasSymbol => SelectedSymbol != null;

    partial void OnSelectedCategoryChanged(CategoryInfo? value) {
        Families.Clear();
        if (value != null) {
            foreach (FamilyInfo f in _elements.GetFamiliesByCategory(_doc, value.Id)) {
                Families.Add(f);
            }
        }

        // Outside Reload the category name is stored, and a category holding exactly one family
        // selects that family at once.
        if (!_loading) {
            Settings.SelectedCategory = value?.Name ?? string.Empty;
            SelectedFamily = Families.Count == 1 ? Families[0] : null;
        }
    }

    partial void OnSelectedFamilyChanged(FamilyInfo? value) {
        Symbols.Clear();
        if (value != null) {
            foreach (FamilySymbolInfo s in _elements.GetFamilySymbols(_doc, value.Id)) {
                Symbols.Add(s);
            }
        }

        if (!_loading) {
            Settings.SelectedFamily = value?.Name ?? string.Empty;
            // The first type of the family becomes the selection, or null when the family has
            // none.
            SelectedSymbol = Symbols.FirstOrDefault();
        }
    }

    partial void OnSelectedSymbolChanged(FamilySymbolInfo? value) {
        if (!_loading) {
            Settings.SelectedFamilySymbol = value?.FullName ?? string.Empty;
        }

        // Refilled even during Reload; MappingChanged then refreshes the rows and checks the
        // family again.
        FamilyParameters.Clear();
        if (value != null) {
            foreach (string name in _elements.GetParameterNames(_doc, value.Id)) {
                FamilyParameters.Add(name);
            }
        }

        MappingChanged();
    }

    /// <summary>Загружает семейство LorroFen из папки плагина и выбирает его (настройки сохраняются).</summary>
    [RelayCommand]
    private void LoadBundled() {
        FamilySymbolInfo? symbol = NmFamily.LoadBundled(_doc, _elements, _settingsService, Settings, out string? problem);
        // A loaded symbol takes a new saved snapshot, so the save done while loading does not show
        // as unsaved.
        if (symbol != null) {
            _savedJson = Json(Settings);
            _savedStorage = Storage;
        }

        // Reload runs on either outcome to list the loaded family and select again what Settings
        // points to.
        Reload();
        Message = problem ?? "Семейство LorroFen загружено.";
    }

    [RelayCommand]
    private void LoadFromFile() {
        string? path = PickFamilyFile();
        if (path == null) {
            return;
        }

        using Transaction transaction = new(_doc, "LorroFen: загрузка семейства немоделируемых");
        transaction.Start();
        try {
            FamilySymbolInfo? symbol = _elements.LoadFamilyFromFile(_doc, path, Settings);
            // A null symbol means Revit did not load the family; rolling back leaves the document
            // unchanged.
            if (symbol == null) {
                transaction.RollBack();
                Message = "Revit не смог загрузить семейство: " + System.IO.Path.GetFileName(path);
                return;
            }

            transaction.Commit();
            Message = $"Семейство «{symbol.FamilyName}» загружено.";
        } catch (Exception ex) {
            transaction.RollBack();
            Message = "Семейство не загружено: " + ex.Message;
        }

        // Reload runs after success and failure alike, so the lists match the document.
        Reload();
    }

    // --- рабочий набор и закрепление ---

    public bool IsWorkshared => _doc.IsWorkshared;

    public ObservableCollection<WorksetInfo> Worksets { get; } = new();

    public WorksetInfo? SelectedWorkset {
        // Looked up by name, ignoring case; no match, such as an empty name, gives null.
        get => Worksets.FirstOrDefault(w => string.Equals(w.Name, Settings.WorksetName, StringComparison.OrdinalIgnoreCase));
        set {
            Settings.WorksetName = value?.Name ?? string.Empty;
            // A null selection stores an empty name and id 0.
            Settings.WorksetId = value?.Id ?? 0;
            OnPropertyChanged();
            UpdateState();
        }
    }

    [ObservableProperty]
    private string _newWorksetName = string.Empty;

    [RelayCommand]
    private void CreateWorkset() {
        string name = (NewWorksetName ?? string.Empty).Trim();
        if (name.Length == 0 || !_doc.IsWorkshared) {
            return;
        }

        using Transaction transaction = new(_doc, "LorroFen: рабочий набор немоделируемых");
        transaction.Start();
        try {
            WorksetInfo created = _elements.CreateWorkset(_doc, name);
            transaction.Commit();
            // The list changes only after the commit, so a failed creation leaves it as it was.
            Worksets.Add(created);
            SelectedWorkset = created;
            NewWorksetName = string.Empty;
        } catch (Exception ex) {
            transaction.RollBack();
            Message = "Рабочий набор не создан: " + ex.Message;
        }
    }

    public bool PinElements {
        get => Settings.PinElements;
        set {
            Settings.PinElements = value;
            OnPropertyChanged();
        }
    }

    // --- хранение ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectStorage))]
    private NonModeledSettingsStorage _storage;

    public bool IsProjectStorage {
        get => Storage == NonModeledSettingsStorage.Project;
        // Bridge for a check box: true means project storage and false means local.
        set => Storage = value ? NonModeledSettingsStorage.Project : NonModeledSettingsStorage.Local;
    }

    // --- состояние ---

    [ObservableProperty]
    private string _problem = string.Empty;

    [ObservableProperty]
    private string _warning = string.Empty;

    /// <summary>Called by a mapping row after its value changed.</summary>
    public void MappingChanged() {
        // Refreshes every row, not only the one that called, and then checks the family again.
        foreach (NmMappingRow row in MappingRows) {
            row.Refresh();
        }

        UpdateState();
    }

    private void UpdateState() {
        NmFamilyState state = NmFamily.Check(_doc, _elements, Settings);
        Problem = state.Problem;
        // Missing optional fields lead the warning, followed by the check's own text; for two
        // missing fields A and B it reads «Нет в семействе: A, B. » and then the warning.
        Warning = state.MissingOptional.Count > 0
            ? "Нет в семействе: " + string.Join(", ", state.MissingOptional) + ". " + state.Warning
            : state.Warning;
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Сохраняет настройки в выбранное место. False — не сохранено.</summary>
    public bool Save() {
        try {
            _settingsService.SaveSettings(_doc, Settings, Storage);
        } catch (Exception ex) {
            Message = "Настройки не сохранены: " + ex.Message;
            return false;
        }

        // The snapshot moves only after a successful save, so a failed save leaves the window
        // dirty.
        _savedJson = Json(Settings);
        _savedStorage = Storage;
        OnPropertyChanged(nameof(IsDirty));
        return true;
    }

    [RelayCommand]
    private void SaveAndClose() {
        // Saved fires only on success, so after a failure the window stays open to show the
        // message.
        if (Save()) {
            Saved?.Invoke();
        }
    }

    /// <summary>Перечитывает списки из модели и выбирает то, что записано в настройках.</summary>
    private void Reload() {
        _loading = true;
        Categories.Clear();
        foreach (CategoryInfo c in _elements.GetLoadedFamilyCategories(_doc)) {
            Categories.Add(c);
        }

        // The category is found from the resolved symbol by searching each category's families for
        // its family name; the first category that holds it wins.
        FamilySymbolInfo? current = NmPlacement.ResolveSymbol(_doc, _elements, Settings);
        CategoryInfo? category = null;
        FamilyInfo? family = null;
        if (current != null) {
            foreach (CategoryInfo c in Categories) {
                family = _elements.GetFamiliesByCategory(_doc, c.Id).FirstOrDefault(f => f.Name == current.FamilyName);
                if (family != null) {
                    category = c;
                    break;
                }
            }
        }

        // Without a resolved symbol the category falls back to the name stored in Settings, and
        // the family and symbol stay unselected.
        SelectedCategory = category ?? Categories.FirstOrDefault(c => c.Name == Settings.SelectedCategory);
        // Setting SelectedCategory has already refilled Families, so the family is looked up there
        // by id; SelectedFamily likewise refills Symbols for the line below.
        SelectedFamily = family != null ? Families.FirstOrDefault(f => f.Id == family.Id) : null;
        SelectedSymbol = current != null ? Symbols.FirstOrDefault(s => s.Id == current.Id) : null;
        _loading = false;

        Worksets.Clear();
        foreach (WorksetInfo w in _elements.GetWorksets(_doc)) {
            Worksets.Add(w);
        }

        // SelectedWorkset is computed from Settings, so it is raised after the list is refilled.
        OnPropertyChanged(nameof(SelectedWorkset));
        OnPropertyChanged(nameof(PinElements));
        MappingChanged();
    }

    /// <summary>
    /// Serialization used only to compare against the saved snapshot.
    /// </summary>
    private static string Json(NonModeledSettingsModel settings) => JsonSerializer.Serialize(settings);
}
