/*
 * Runs a non-modal model audit window. The constructor creates a RevitTaskQueue and fills the
 * settings fields from the profile stored in the model. Running checks, fixing, showing elements,
 * saving to the model and loading from the model all go through that queue. Editing fields,
 * profile files and standard files is handled on the window side. RunAsync first copies the fields
 * into the settings object with Store. It then runs the built-in checks and each attached standard
 * in one queued call, and Show turns the issues into AuditRow items with a summary. A fix reruns
 * the whole audit. IsDirty marks settings not yet written to the model, and Close disposes the
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.ModelAudit;
using LorroFen.Core.Standards;
using LorroFen.Core.Worksets;
using AuditSeverity = LorroFen.Core.ModelAudit.AuditSeverity;
using LorroFen.Services.BIM.ModelAudit;
using LorroFen.Services.BIM.Standards;
using LorroFen.Services.BIM.Worksets;
using LorroFen.Services.Common;
using LorroFen.ViewModels.BIM.Standards;
using LorroFen.Views.BIM.Standards;
using LorroFen.Views.Common;
using Microsoft.Win32;

namespace LorroFen.ViewModels.BIM.ModelAudit;

/// <summary>
/// Окно «Проверка модели»: встроенные проверки и стандарты заказчика для выбранной области, список
/// замечаний, исправления, настройки, профили и стандарты. Окно немодальное: всё, что читает или меняет
/// модель, идёт через очередь ExternalEvent, созданную здесь — конструктор выполняется внутри команды.
/// </summary>
public sealed partial class ModelAuditViewModel : ObservableObject
{
    const string Command = "Проверка модели";

    readonly Document _doc;
    readonly ModelAuditModelLink _link;
    readonly List<AuditLevel> _levels;
    readonly RevitTaskQueue _queue;
    ModelAuditSettings _settings;

    public ModelAuditViewModel(Document doc, ModelAuditModelLink profile, List<LoadedStandard> standards,
        List<AuditLevel> levels, List<string> parameters, int selectedCount, IWorksetTemplateStore templates)
    {
        _doc = doc;
        _link = profile;
        _levels = levels;
        _queue = RevitTaskQueue.Create("ModelAudit");
        Parameters = parameters;
        SelectedCount = selectedCount;
        // Starts scoped to the selection when elements were selected as the command started.
        Scope = selectedCount > 0 ? AuditScope.Selection : AuditScope.Model;
        foreach (LoadedStandard s in standards) Standards.Add(s);
        UseSettings(profile.Settings ?? new ModelAuditSettings(), ProfileSource.Model);
        // UseSettings marks the settings dirty, but these came from the model, so the flag is
        // cleared again.
        IsDirty = false;
        string template = templates.LastPath;
        // The template is used only if its file exists. A template that fails to load keeps the
        // default mask.
        if (!string.IsNullOrWhiteSpace(template) && File.Exists(template))
            try { LinkMask = templates.Load(template).LinkNaming?.Mask ?? LinkMask; }
            catch (Exception) { } // a template that does not open leaves the default mask
    }

    public Window Owner { get; set; }

    // --- Область и прогон ---

    public IReadOnlyList<AuditScope> Scopes { get; } = (AuditScope[])Enum.GetValues(typeof(AuditScope));
    public int SelectedCount { get; }

    [ObservableProperty]
    private AuditScope _scope;

    public ObservableCollection<AuditRow> Rows { get; } = new ObservableCollection<AuditRow>();
    public ObservableCollection<string> Notes { get; } = new ObservableCollection<string>();

    [ObservableProperty]
    private AuditRow _selectedRow;

    [ObservableProperty]
    private string _summary = "";

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Встроенные проверки и включённые стандарты в контексте Revit API.</summary>
    [RelayCommand]
    public async Task RunAsync()
    {
        Store();
        IsBusy = true;
        try
        {
            var issues = new List<AuditIssue>();
            var notes = new List<string>();
            await _queue.RunAsync(app =>
            {
                // The UIDocument is used only when the active document is this window's document.
                // Otherwise the view falls back to the document's own active view and the
                // selection is empty.
                UIDocument ui = _doc.Equals(app?.ActiveUIDocument?.Document) ? app.ActiveUIDocument : null;
                ElementId viewId = ui?.ActiveView?.Id ?? _doc.ActiveView?.Id ?? ElementId.InvalidElementId;
                ICollection<ElementId> selection = ui?.Selection.GetElementIds() ?? new List<ElementId>();
                // Built-in checks and each standard append to the same issue and note lists. Those
                // lists are read only after the queued call has finished.
                ModelAuditService.Run(_doc, _settings, _levels, Scope, viewId, selection, LinkMask, issues, notes);
                foreach (LoadedStandard std in Standards)
                    StandardRunner.Run(_doc, std, _settings, Scope, viewId, selection, issues, notes);
            });
            Show(issues, notes);
        }
        finally
        {
            // The busy flag is cleared even if the queued run throws.
            IsBusy = false;
        }
    }

    /// <summary>Маска набора связей — из последнего шаблона команды «Рабочие наборы», без него — по умолчанию.</summary>
    public string LinkMask { get; set; } = new LinkWorksetNamingSettings().Mask;

    void Show(List<AuditIssue> issues, List<string> notes)
    {
        Rows.Clear();
        foreach (AuditIssue issue in issues)
        {
            // Catalog checks take their group and title from the catalog. Other ids are looked up
            // in the attached standards.
            AuditInfo info = AuditCatalog.Find(issue.CheckId);
            (string group, string title) = info != null ? (info.Group, info.Title) : StandardTitle(issue.CheckId);
            // The catalog's fix label is used first. Otherwise a generic label appears only when
            // the issue can be fixed. Rows from standards can be shown by default.
            Rows.Add(new AuditRow(issue, group, title, _settings.SeverityOf(issue.CheckId), info?.FixLabel ?? (issue.CanFix ? "Исправить" : null),
                info?.Showable ?? true));
        }
        Notes.Clear();
        foreach (string n in notes) Notes.Add(n);
        // For example, 10 rows with 3 errors and 4 fixable give "Замечаний: 10, ошибок: 3,
        // исправимых: 4".
        Summary = $"Замечаний: {Rows.Count}, ошибок: {Rows.Count(r => r.Severity == AuditSeverity.Error)}, исправимых: {Rows.Count(r => r.CanFix)}";
    }

    (string, string) StandardTitle(string checkId)
    {
        // Standards that did not parse are skipped. An id found in no standard falls back to a
        // generic group, with the id as its title.
        foreach (LoadedStandard std in Standards.Where(s => s.Standard != null))
            foreach (StandardGroup g in std.Standard.Groups)
                foreach (StandardCheck c in g.Checks)
                    if (std.CheckId(c) == checkId) return (std.Title + " · " + g.Title, c.Title);
        return ("Стандарт", checkId);
    }

    // --- Исправления ---

    [RelayCommand]
    public Task FixAsync(AuditRow row) => row == null ? Task.CompletedTask : ApplyAsync(new[] { row });

    /// <summary>
    /// Only rows that are both checked and fixable are sent.
    /// </summary>
    [RelayCommand]
    public Task FixCheckedAsync() => ApplyAsync(Rows.Where(r => r.IsChecked && r.CanFix).ToList());

    async Task ApplyAsync(IReadOnlyList<AuditRow> rows)
    {
        // An empty list returns without queueing anything and without a rerun.
        if (rows.Count == 0) return;
        var failures = new List<string>();
        int done = await _queue.RunAsync(app => ModelAuditService.Apply(_doc, rows.Select(r => r.Issue), failures));
        // The rerun rebuilds the rows, notes and summary. The fix count and failures are therefore
        // added after it, or Show would wipe them: 3 of 4 fixed gives "Исправлено: 3 из 4. "
        // followed by the new summary.
        await RunAsync();
        Summary = $"Исправлено: {done} из {rows.Count}. " + Summary;
        // Inserting at index 0 puts failures at the top, in reverse order of the list.
        foreach (string f in failures) Notes.Insert(0, "Не исправлено — " + f);
    }

    /// <summary>Показать элемент строки в модели: выделить и приблизить.</summary>
    [RelayCommand]
    private Task ShowAsync(AuditRow row)
    {
        if (row == null || !row.Showable) return Task.CompletedTask;
        // Takes the issue's element plus its extra ids, drops ids of zero or below and duplicates,
        // and keeps only elements that still exist in this document.
        var ids = new[] { row.Issue.ElementId }.Concat(row.Issue.ShowIds).Where(id => id > 0).Distinct()
            .Select(id => new ElementId(id)).Where(id => _doc.GetElement(id) != null).ToList();
        if (ids.Count == 0) return Task.CompletedTask;
        return _queue.RunAsync(app =>
        {
            UIDocument ui = app.ActiveUIDocument;
            // Nothing is shown when another document is active.
            if (ui == null || ui.Document != _doc) return;
            ui.Selection.SetElementIds(ids);
            ui.ShowElements(ids);
        });
    }

    [RelayCommand]
    private void Export()
    {
        var dialog = new SaveFileDialog { Filter = "Таблица CSV (*.csv)|*.csv", FileName = "Проверка модели.csv" };
        if (dialog.ShowDialog(Owner) == true) ExportTo(dialog.FileName);
    }

    /// <summary>Выгрузка замечаний: по строке на замечание, разделитель «;».</summary>
    public void ExportTo(string path)
    {
        // Every cell is quoted and inner quotes are doubled: a"b becomes "a""b".
        static string Cell(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", new[] { "Группа", "Проверка", "Серьёзность", "Элемент", "Id", "Подробно", "1", "2", "3", "Исправление" }.Select(Cell)));
        foreach (AuditRow r in Rows)
            sb.AppendLine(string.Join(";", new[] { r.Group, r.Title, r.SeverityText, r.Name, r.Issue.ElementId.ToString(CultureInfo.InvariantCulture),
                r.Sub, r.Col1, r.Col2, r.Col3, r.CanFix ? r.FixLabel : r.FixBlocked }.Select(Cell)));
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    // --- Настройки ---

    public List<string> Parameters { get; }
    public IReadOnlyList<FloorMode> FloorModes { get; } = (FloorMode[])Enum.GetValues(typeof(FloorMode));
    public ObservableCollection<SeverityRow> Severities { get; } = new ObservableCollection<SeverityRow>();
    public ObservableCollection<FloorRow> Floors { get; } = new ObservableCollection<FloorRow>();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private string _floorParameter = "";
    [ObservableProperty] private FloorMode _floorMode;
    [ObservableProperty] private double _toleranceMm;
    [ObservableProperty] private double _underSlabMm;
    [ObservableProperty] private string _underSlabSystems = "";
    /// <summary>«Передавать от основы» через «;».</summary>
    [ObservableProperty] private string _inheritParameters = "";
    [ObservableProperty] private ProfileSource _profileSource;
    [ObservableProperty] private string _profilePath = "";

    /// <summary>Настройки изменены и не записаны в модель.</summary>
    [ObservableProperty]
    private bool _isDirty;

    /// <summary>
    /// Each field edit marks the settings unsaved. These handlers also fire when UseSettings fills
    /// the fields.
    /// </summary>
    partial void OnFloorParameterChanged(string value) => IsDirty = true;
    partial void OnFloorModeChanged(FloorMode value) => IsDirty = true;
    partial void OnToleranceMmChanged(double value) => IsDirty = true;
    partial void OnUnderSlabMmChanged(double value) => IsDirty = true;
    partial void OnUnderSlabSystemsChanged(string value) => IsDirty = true;
    partial void OnInheritParametersChanged(string value) => IsDirty = true;

    /// <summary>
    /// Fields are copied in first, so readers always get the current edits.
    /// </summary>
    public ModelAuditSettings Settings { get { Store(); return _settings; } }

    void UseSettings(ModelAuditSettings settings, ProfileSource source)
    {
        // The normalized settings become the working object; every later Store writes into it.
        _settings = settings.Normalize();
        ProfileSource = source;
        FloorParameter = _settings.FloorParameter;
        FloorMode = _settings.FloorMode;
        ToleranceMm = _settings.ToleranceMm;
        UnderSlabMm = _settings.UnderSlabMm;
        UnderSlabSystems = _settings.UnderSlabSystems;
        // The list is shown joined with "; " and split back into a list by Store.
        InheritParameters = string.Join("; ", _settings.InheritParameters);
        Severities.Clear();
        foreach (AuditInfo info in AuditCatalog.All) Severities.Add(new SeverityRow(info, _settings.SeverityOf(info.Id)));
        Floors.Clear();
        foreach (AuditLevel l in _levels) Floors.Add(new FloorRow(l, _settings.FloorFor(l.Name)));
        ProfilePath = _link.ProfilePath;
        // Settings just loaded from a profile are not in the model yet, so they count as unsaved.
        // The constructor clears this flag for the model's own settings.
        IsDirty = true;
    }

    /// <summary>Поля вкладки «Настройки» — в объект настроек.</summary>
    void Store()
    {
        _settings.FloorParameter = FloorParameter ?? "";
        _settings.FloorMode = FloorMode;
        // Negative distances are stored as 0.
        _settings.ToleranceMm = Math.Max(0, ToleranceMm);
        _settings.UnderSlabMm = Math.Max(0, UnderSlabMm);
        _settings.UnderSlabSystems = UnderSlabSystems ?? "";
        // Splits on ";" or ",", trims the parts, and drops empty parts and duplicates: " A; B,,A "
        // gives [A, B].
        _settings.InheritParameters = (InheritParameters ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        foreach (SeverityRow row in Severities)
        {
            // Записываются только отличия от каталога; «Не проверяем» из списка не выбирается и сохраняется.
            if (_settings.Severities.TryGetValue(row.Info.Id, out AuditSeverity old) && old == AuditSeverity.Off) continue;
            // A severity equal to the catalog default removes its entry, so only overrides are
            // stored.
            if (row.Severity == row.Info.DefaultSeverity) _settings.Severities.Remove(row.Info.Id);
            else _settings.Severities[row.Info.Id] = row.Severity;
        }
        // В таблицу попадают только этажи, отличные от разбора имени уровня.
        _settings.Floors = Floors.Where(f => (f.Floor ?? "") != FloorNames.Parse(f.Name))
            .ToDictionary(f => f.Name, f => f.Floor ?? "");
        // The standard links are rebuilt from the attached standards on every Store.
        _settings.Standards = Standards.Select(s => s.Link).ToList();
    }

    /// <summary>Слепок настроек и копии стандартов — в модель (своя транзакция).</summary>
    [RelayCommand]
    public async Task SaveSettingsAsync()
    {
        // IsDirty is cleared only after the queued save completes; if the save throws, it stays
        // set.
        Store();
        _link.Settings = _settings;
        _link.ProfilePath = ProfilePath ?? "";
        await _queue.RunAsync(app => ModelAuditSettingsStore.Save(_doc, _link));
        IsDirty = false;
    }

    // --- Профили ---

    /// <summary>
    /// Default — настройки по умолчанию; Model — слепок, сохранённый в модели; File — профиль из файла;
    /// Snapshot — файл профиля, на который ссылается модель.
    /// </summary>
    [RelayCommand]
    public async Task LoadProfileAsync(string name)
    {
        // The name must match a ProfileSource member; anything else does nothing.
        if (!Enum.TryParse(name, out ProfileSource source)) return;
        switch (source)
        {
            case ProfileSource.Default:
                // Defaults keep the attached standards, because a profile holds check rules, not
                // standards.
                UseSettings(new ModelAuditSettings { Standards = _settings.Standards }, source);
                break;
            case ProfileSource.Model:
                // The saved link is read from the model inside the queue, then its settings are
                // applied on the window side.
                ModelAuditModelLink saved = await _queue.RunAsync(app => ModelAuditSettingsStore.Load(_doc));
                UseSettings(saved.Settings, source);
                break;
            case ProfileSource.File:
            {
                var dialog = new OpenFileDialog { Filter = "Профиль проверки (*.json)|*.json|Все файлы|*.*" };
                if (dialog.ShowDialog(Owner) == true) LoadProfileFile(dialog.FileName);
                break;
            }
            case ProfileSource.Snapshot:
                // Uses the profile path currently shown; an empty path does nothing.
                if (ProfilePath.Length > 0) LoadProfileFile(ProfilePath);
                break;
        }
    }

    public void LoadProfileFile(string path)
    {
        ModelAuditSettings loaded = ModelAuditSettingsStore.LoadFile(path);
        // A null result means the file could not be read. A warning is shown and the current
        // settings are kept.
        if (loaded == null)
        {
            MessageDialog.Warning(Command, "Профиль не прочитан", path);
            return;
        }
        // Подключённые к модели стандарты остаются: профиль — это правила проверки.
        loaded.Standards = _settings.Standards;
        UseSettings(loaded, ProfileSource.File);
        // Set after UseSettings, which resets ProfilePath to the model's stored path.
        ProfilePath = path;
    }

    [RelayCommand]
    private void SaveProfile()
    {
        var dialog = new SaveFileDialog { Filter = "Профиль проверки (*.json)|*.json", FileName = "Профиль проверки.json" };
        if (dialog.ShowDialog(Owner) != true) return;
        Store();
        ModelAuditSettingsStore.SaveFile(dialog.FileName, _settings);
        ProfilePath = dialog.FileName;
        // Writing a profile file does not write to the model, so the settings still count as
        // unsaved.
        IsDirty = true;
    }

    // --- Стандарты ---

    public ObservableCollection<LoadedStandard> Standards { get; } = new ObservableCollection<LoadedStandard>();

    [ObservableProperty]
    private LoadedStandard _selectedStandard;

    /// <summary>Файлы папки стандартов, ещё не подключённые к модели.</summary>
    public IReadOnlyList<string> StandardFiles
        => Directory.EnumerateFiles(StandardStore.Folder, "*.json").Select(Path.GetFileName)
            .Where(n => !_link.StandardCopies.ContainsValue(n)).OrderBy(n => n).ToList();

    /// <summary>Подключает файл стандарта: копия ложится в папку стандартов, модель помнит её имя.</summary>
    public LoadedStandard Attach(string path)
    {
        // Import and Read both use the model's map of standard copies.
        StandardLink link = StandardStore.Import(path, Standards.Select(s => s.Link), _link.StandardCopies);
        LoadedStandard loaded = StandardStore.Read(link, _link.StandardCopies);
        Standards.Add(loaded);
        SelectedStandard = loaded;
        IsDirty = true;
        // Raised so the newly attached file drops out of the list of files not yet attached.
        OnPropertyChanged(nameof(StandardFiles));
        return loaded;
    }

    [RelayCommand]
    private void AttachFile(string name)
    {
        // The name is relative to the standards folder; an empty name is ignored.
        if (!string.IsNullOrEmpty(name)) Attach(Path.Combine(StandardStore.Folder, name));
    }

    [RelayCommand]
    private void ImportStandard()
    {
        var dialog = new OpenFileDialog { Filter = "Стандарт LorroFen (*.json)|*.json|Все файлы|*.*" };
        if (dialog.ShowDialog(Owner) != true) return;
        LoadedStandard loaded = Attach(dialog.FileName);
        // The standard stays attached even when it loaded with issues; the warning only lists
        // them.
        if (loaded.Load.Issues.Count > 0)
            MessageDialog.Warning(Command, "Стандарт прочитан с замечаниями",
                string.Join(Environment.NewLine, loaded.Load.Issues.Select(i => i.Message)));
    }

    [RelayCommand]
    private void NewStandard()
    {
        // The file is named with the current time down to the minute.
        string path = Path.Combine(StandardStore.Folder, "Новый стандарт " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".json");
        var editor = new StandardEditorViewModel(new StandardFile { Name = "Новый стандарт" }, path);
        // The file is attached only when the editor saves it, and only if no attached standard
        // already uses that path.
        editor.Saved = () => { if (Standards.All(s => s.Path != path)) Attach(path); };
        new StandardEditorWindow(editor) { Owner = Owner }.ShowDialog();
    }

    [RelayCommand]
    private void EditStandard(LoadedStandard standard)
    {
        // Falls back from the parameter to the selected standard, then to the first attached one.
        // A standard that did not parse cannot be edited.
        standard ??= SelectedStandard ?? Standards.FirstOrDefault();
        if (standard?.Standard == null) return;
        // The header of the current file text is handed to the editor together with the parsed
        // standard.
        var editor = new StandardEditorViewModel(standard.Standard, standard.Path, StandardWriter.HeaderOf(standard.Text));
        editor.Saved = () => Reload(standard);
        new StandardEditorWindow(editor) { Owner = Owner }.ShowDialog();
    }

    /// <summary>Перечитывает стандарт после правки в редакторе.</summary>
    public void Reload(LoadedStandard standard)
    {
        int i = Standards.IndexOf(standard);
        // A standard no longer in the list, for example one already replaced, is ignored.
        if (i < 0) return;
        // Replacing at the same index keeps the order of the list.
        Standards[i] = StandardStore.Read(standard.Link, _link.StandardCopies);
    }

    // --- Окно ---

    /// <summary>Закрыть можно, если настройки записаны или пользователь согласился их потерять.</summary>
    public bool CanClose()
        => !IsDirty || MessageDialog.Ask(Command, "Закрыть без сохранения настроек?",
            "Изменённые настройки и подключённые стандарты не записаны в модель.", "Закрыть", "Остаться");

    /// <summary>Окно закрыто: очередь ExternalEvent больше не нужна.</summary>
    public void Close() => _queue.Dispose();
}
