/*
 * Builds a sheet-export window state from the service: at construction it reads the sheet tree,
 * sheet sets, printers, DWG setups and parameter names, loads the settings store and applies its
 * active profile. The bound properties hold the settings, and CurrentSettings turns them into a
 * fresh ExportSettings object whenever one is needed. Export checks the input, prepares printer
 * forms, plans the target files, settles existing files, then fills the shared handler and raises
 * the external event. The handler's callbacks clear IsBusy and report. Profiles, recent parameters
 * and own sets are written back through the service on each change, and Close saves the current
 * settings and disposes the event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.Common.ExportSheets;
using LorroFen.Services.Common.ExportSheets;
using LorroFen.Views.Common;

namespace LorroFen.ViewModels.Common;

/// <summary>
/// Окно «Экспорт листов»: дерево листов с отметками, шаблоны имён с пикером параметров, профили
/// настроек, наборы листов (модели и свои) и запуск экспорта через ExternalEvent. Существующие
/// файлы — по режиму профиля или по вопросу пользователю; в конце — окно отчёта.
/// </summary>
public sealed class ExportSheetsViewModel : ObservableObject
{
    /// <summary>
    /// Maximum length of RecentParams; RememberParameter drops the oldest entries beyond it.
    /// </summary>
    private const int RecentLimit = 8;

    private readonly Document _document;
    /// <summary>
    /// Used for every read and write: sheet data, previews, printer forms, file planning and the
    /// settings store.
    /// </summary>
    private readonly IExportSheetsService _service;
    /// <summary>
    /// One handler serves every export; Export overwrites its properties before each Raise.
    /// </summary>
    private readonly ExportSheetsEventHandler _handler;
    /// <summary>
    /// Created once here and disposed in Close, so no export can be raised after the window closes.
    /// </summary>
    private readonly ExternalEvent _externalEvent;
    /// <summary>
    /// In-memory copy of all profiles and recent parameters, saved back whole through
    /// SaveSettingsStore.
    /// </summary>
    private readonly ExportSettingsStore _store;
    /// <summary>
    /// Flat list of the tree's leaf items in tree order, used for previews and as the fallback
    /// sample for parameter values.
    /// </summary>
    private readonly List<SheetExportItem> _items;
    /// <summary>
    /// Parameter names per source, read once; there is no key for All, which FillParamEntries
    /// expands into the three sources.
    /// </summary>
    private readonly Dictionary<ExportParamSource, List<string>> _paramNames;

    /// <summary>
    /// Null until the constructor's call to Apply sets it.
    /// </summary>
    private string _activeProfile;
    private string _fileNameTemplate = string.Empty;
    private string _combinedTemplate = string.Empty;
    private string _folder = string.Empty;
    private bool _exportPdf = true;
    private bool _exportDwg;
    private string _pdfPrinter = string.Empty;
    private string _dwgSetup = string.Empty;
    private PdfColorMode _colorMode;
    private SubfolderMode _subfolderMode;
    private ExistingFilesMode _existingFilesMode;
    private CombinedPageOrder _combinedPageOrder;
    private bool _removeInvisibleUnicode = true;
    private string _paramQuery = string.Empty;
    /// <summary>
    /// Changed only through OpenParamPicker; ParamQuery filters within it.
    /// </summary>
    private ExportParamSource _paramSource = ExportParamSource.All;
    private string _status = string.Empty;
    /// <summary>
    /// Gates ExportCommand: true from the start of an export until one of the handler's callbacks
    /// runs.
    /// </summary>
    private bool _isBusy;

    public ExportSheetsViewModel(UIApplication uiApp, Document document, IExportSheetsService service,
        ICollection<ElementId> selectedIds, ElementId activeViewId)
    {
        _document = document;
        _service = service;
        // The handler runs later in Revit's API context, so it gets the service now and its inputs
        // just before each Raise.
        _handler = new ExportSheetsEventHandler(service);
        _externalEvent = ExternalEvent.Create(_handler);

        SheetTree = new ObservableCollection<SheetTreeNode>(service.GetSheetTree(document));
        // Must come before Apply, which refreshes the file-name previews over _items.
        _items = SheetTree.SelectMany(n => n.Leaves()).Select(n => n.Item).ToList();
        SheetSets = new ObservableCollection<SheetSelectionSet>(service.GetSheetSets(document));
        DwgSetups = service.GetDwgExportSetupNames(document);
        // The leading empty entry keeps an empty printer valid in Apply's Contains check.
        PdfPrinters = new List<string> { string.Empty }.Concat(service.GetInstalledPdfPrinters()).ToList();
        _paramNames = new Dictionary<ExportParamSource, List<string>>
        {
            [ExportParamSource.Sheet] = service.GetSheetParameterNames(document),
            [ExportParamSource.Project] = service.GetProjectParameterNames(document),
            [ExportParamSource.TitleBlock] = service.GetTitleBlockParameterNames(document),
        };

        _store = service.LoadSettingsStore();
        Profiles = new ObservableCollection<string>(_store.Profiles.Keys);
        RecentParams = new ObservableCollection<ExportRecentParam>(_store.RecentParams.Select(t => new ExportRecentParam(t)));
        // Needs the store's ActiveProfile to be a key of Profiles, since Apply indexes the
        // dictionary directly.
        Apply(_store.ActiveProfile);

        // Листы, выделенные при запуске, или активный лист отмечаются сразу.
        var preselected = selectedIds?.Where(id => _items.Any(i => i.SheetId == id)).ToList() ?? new List<ElementId>();
        // Example: a wall and sheet A101 selected gives A101 only; nothing selected with a sheet
        // active checks that sheet; a plan view active checks nothing. Null selectedIds counts as
        // an empty selection.
        if (preselected.Count == 0 && activeViewId != null && _items.Any(i => i.SheetId == activeViewId))
            preselected.Add(activeViewId);
        foreach (var leaf in Leaves().Where(l => preselected.Contains(l.Item.SheetId)))
            leaf.IsChecked = true;

        // Names not in the store are ignored, so a stale list entry cannot switch profiles.
        SelectProfileCommand = new RelayCommand<string>(name => { if (name != null && _store.Profiles.ContainsKey(name)) Apply(name); });
        SaveProfileCommand = new RelayCommand(() => SaveProfile(ActiveProfile));
        SaveProfileAsCommand = new RelayCommand(() =>
        {
            // AskName returns null on cancel; null or blank names save nothing, and an existing
            // name is overwritten.
            var name = AskName("Сохранить профиль как", "Имя профиля", ActiveProfile);
            if (!string.IsNullOrWhiteSpace(name)) SaveProfile(name.Trim());
        });
        DeleteProfileCommand = new RelayCommand(DeleteProfile);
        SaveSetCommand = new RelayCommand(() =>
        {
            var name = AskName("Сохранить набор", "Имя набора", string.Empty);
            if (!string.IsNullOrWhiteSpace(name)) SaveSet(name.Trim());
        });
        ApplySetCommand = new RelayCommand<SheetSelectionSet>(ApplySet);
        DeleteSetCommand = new RelayCommand<SheetSelectionSet>(DeleteSet);
        // Disabled while an export runs; the IsBusy setter tells the command to re-query this.
        ExportCommand = new RelayCommand(Export, () => !IsBusy);
    }

    public ObservableCollection<SheetTreeNode> SheetTree { get; }

    public ObservableCollection<SheetSelectionSet> SheetSets { get; }

    public ObservableCollection<string> Profiles { get; }

    public ObservableCollection<ExportRecentParam> RecentParams { get; }

    /// <summary>
    /// Rebuilt by FillParamEntries: a header row per source followed by its matching parameters.
    /// </summary>
    public ObservableCollection<ExportParamEntry> ParamEntries { get; } = new();

    public List<string> DwgSetups { get; }

    /// <summary>PDF printers the export can drive; the empty first entry is Revit's own PDF export.</summary>
    public List<string> PdfPrinters { get; }

    public ICommand SelectProfileCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand SaveProfileAsCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand SaveSetCommand { get; }
    public ICommand ApplySetCommand { get; }
    public ICommand DeleteSetCommand { get; }
    public RelayCommand ExportCommand { get; }

    public string ActiveProfile
    {
        get => _activeProfile;
        private set => SetProperty(ref _activeProfile, value);
    }

    public string FileNameTemplate
    {
        get => _fileNameTemplate;
        set
        {
            // Previews are recomputed only when the value really changes; null is stored as an
            // empty template.
            if (SetProperty(ref _fileNameTemplate, value ?? string.Empty))
                _service.UpdateFileNamePreviews(_items, _fileNameTemplate, RemoveInvisibleUnicode);
        }
    }

    public string CombinedTemplate
    {
        get => _combinedTemplate;
        set => SetProperty(ref _combinedTemplate, value ?? string.Empty);
    }

    public string Folder { get => _folder; set => SetProperty(ref _folder, value ?? string.Empty); }
    public bool ExportPdf { get => _exportPdf; set => SetProperty(ref _exportPdf, value); }
    public bool ExportDwg { get => _exportDwg; set => SetProperty(ref _exportDwg, value); }
    public string PdfPrinter { get => _pdfPrinter; set => SetProperty(ref _pdfPrinter, value ?? string.Empty); }
    public string DwgSetup { get => _dwgSetup; set => SetProperty(ref _dwgSetup, value ?? string.Empty); }
    public PdfColorMode ColorMode { get => _colorMode; set => SetProperty(ref _colorMode, value); }
    public SubfolderMode SubfolderMode { get => _subfolderMode; set => SetProperty(ref _subfolderMode, value); }
    public ExistingFilesMode ExistingFilesMode { get => _existingFilesMode; set => SetProperty(ref _existingFilesMode, value); }
    public CombinedPageOrder CombinedPageOrder { get => _combinedPageOrder; set => SetProperty(ref _combinedPageOrder, value); }
    public bool RemoveInvisibleUnicode { get => _removeInvisibleUnicode; set => SetProperty(ref _removeInvisibleUnicode, value); }

    public string ParamQuery
    {
        get => _paramQuery;
        set
        {
            // An empty query matches every name, because IndexOf of an empty string returns 0.
            if (SetProperty(ref _paramQuery, value ?? string.Empty))
                FillParamEntries();
        }
    }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                ExportCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Asks for a name (profile, set); null when the user cancels. The window's dialog by default.</summary>
    internal Func<string, string, string, string> AskName { get; set; } = AskNameInDialog;

    /// <summary>Asks what to do with files that already exist. The overwrite prompt by default.</summary>
    internal Func<IReadOnlyList<PlannedExportFile>, ExistingFilesAction> AskExisting { get; set; } = AskExistingInPrompt;

    /// <summary>Shows the report of a finished export. The result window by default.</summary>
    internal Action<ExportResultViewModel> ShowResult { get; set; } = ShowResultWindow;

    /// <summary>The sheets checked in the tree, in tree order.</summary>
    public List<SheetExportItem> CheckedItems() => Leaves().Where(l => l.IsChecked == true).Select(l => l.Item).ToList();

    /// <summary>
    /// Opens the picker on one source (or All) with a starting query and fills the list once.
    /// </summary>
    public void OpenParamPicker(ExportParamSource source, string query)
    {
        _paramSource = source;
        // Setting the query through the field keeps the search box in step without a second fill.
        SetProperty(ref _paramQuery, query ?? string.Empty, nameof(ParamQuery));
        FillParamEntries();
    }

    /// <summary>
    /// Moves the token to the front of the recent list and saves the store right away. Example: [A,
    /// B, C] and B gives [B, A, C]; with eight entries a new token goes first and the eighth is
    /// dropped.
    /// </summary>
    public void RememberParameter(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        var old = RecentParams.FirstOrDefault(r => r.Token == token);
        if (old != null) RecentParams.Remove(old);
        RecentParams.Insert(0, new ExportRecentParam(token));
        while (RecentParams.Count > RecentLimit) RecentParams.RemoveAt(RecentParams.Count - 1);
        _store.RecentParams = RecentParams.Select(r => r.Token).ToList();
        _service.SaveSettingsStore(_store);
    }

    /// <summary>The window closes: what was set becomes the active profile, and the event is let go.</summary>
    public void Close()
    {
        // The current settings overwrite the active profile even if the user never pressed save.
        _store.Profiles[ActiveProfile] = CurrentSettings();
        _store.ActiveProfile = ActiveProfile;
        _service.SaveSettingsStore(_store);
        _externalEvent.Dispose();
    }

    /// <summary>
    /// Returns a new object on each call, so Export can change its copy without touching the
    /// profile. Formats list PDF before DWG; with neither checked the list is empty and Export
    /// stops.
    /// </summary>
    public ExportSettings CurrentSettings()
    {
        var formats = new List<ExportFormat>();
        if (ExportPdf) formats.Add(ExportFormat.Pdf);
        if (ExportDwg) formats.Add(ExportFormat.Dwg);
        return new ExportSettings
        {
            Folder = Folder,
            Formats = formats,
            FileNameTemplate = FileNameTemplate,
            CombinedTemplate = CombinedTemplate,
            CombinedPageOrder = CombinedPageOrder,
            PdfPrinter = PdfPrinter,
            ColorMode = ColorMode,
            DwgSetupName = DwgSetup,
            SubfolderMode = SubfolderMode,
            ExistingFilesMode = ExistingFilesMode,
            RemoveInvisibleUnicode = RemoveInvisibleUnicode,
        };
    }

    private void Export()
    {
        // Checks run in order: sheets, then format, then folder; the first failure sets Status and
        // returns without exporting.
        var items = CheckedItems();
        var settings = CurrentSettings();
        if (items.Count == 0) { Status = "Отметьте листы для экспорта."; return; }
        if (settings.Formats.Count == 0) { Status = "Выберите формат: PDF или DWG."; return; }
        if (string.IsNullOrWhiteSpace(settings.Folder)) { Status = "Укажите папку для файлов."; return; }

        // Form handling is done only for a named printer; an empty printer uses Revit's own PDF
        // export.
        if (settings.Formats.Contains(ExportFormat.Pdf) && settings.PdfPrinter.Length > 0)
        {
            // Every sheet prints at its own form; forms the printer lacks are added to it first.
            _service.ResolveFormats(items, settings.PdfPrinter);
            if (items.Any(i => i.FormMissing))
            {
                _service.AddMissingFormats(items, settings.PdfPrinter, out var errors);
                if (errors.Count > 0) Status = string.Join("\n", errors);
            }
        }

        // Planning uses the final settings, so subfolder mode and templates decide which files
        // count as existing.
        var planned = _service.GetPlannedFiles(_document, items, settings);
        var existing = planned.Where(p => p.Exists).ToList();
        // Only Ask mode prompts; Skip and Replace reach the handler unchanged. The answer rewrites
        // the mode in this settings copy only, not in the profile, and any other answer cancels.
        if (existing.Count > 0 && settings.ExistingFilesMode == ExistingFilesMode.Ask)
        {
            switch (AskExisting(existing))
            {
                case ExistingFilesAction.Skip: settings.ExistingFilesMode = ExistingFilesMode.Skip; break;
                case ExistingFilesAction.Replace: settings.ExistingFilesMode = ExistingFilesMode.Replace; break;
                default: Status = "Экспорт отменён."; return;
            }
        }

        // Set before Raise so the command is disabled until a callback clears it.
        IsBusy = true;
        Status = $"Экспорт: 0 из {planned.Count}";
        // All handler inputs must be set before Raise, because Revit invokes the handler later.
        _handler.Document = _document;
        _handler.Items = items;
        _handler.Settings = settings;
        _handler.Progress = new StatusProgress(this);
        // The result window gets the folder so the report can refer to where the files went.
        _handler.OnCompleted = result =>
        {
            IsBusy = false;
            Status = $"Готово: {result.SuccessCount}, пропущено: {result.Skipped.Count}, ошибок: {result.Issues.Count}";
            ShowResult(new ExportResultViewModel(result, settings.Folder));
        };
        _handler.OnError = ex =>
        {
            IsBusy = false;
            Status = "Экспорт прерван: " + ex.Message;
        };
        // Only queues the request; Revit calls the handler when it can run API work.
        _externalEvent.Raise();
    }

    /// <summary>
    /// Copies one stored profile into the bound properties; the profile must exist in the store.
    /// </summary>
    private void Apply(string profile)
    {
        var s = _store.Profiles[profile];
        ActiveProfile = profile;
        Folder = s.Folder;
        ExportPdf = s.Formats.Contains(ExportFormat.Pdf);
        ExportDwg = s.Formats.Contains(ExportFormat.Dwg);
        CombinedTemplate = s.CombinedTemplate;
        CombinedPageOrder = s.CombinedPageOrder;
        // A printer of the profile that is not installed here falls back to Revit's own export.
        PdfPrinter = PdfPrinters.Contains(s.PdfPrinter) ? s.PdfPrinter : string.Empty;
        ColorMode = s.ColorMode;
        DwgSetup = s.DwgSetupName;
        SubfolderMode = s.SubfolderMode;
        ExistingFilesMode = s.ExistingFilesMode;
        RemoveInvisibleUnicode = s.RemoveInvisibleUnicode;
        FileNameTemplate = s.FileNameTemplate;
        // Called again because the FileNameTemplate setter skips previews when the template is
        // unchanged, while RemoveInvisibleUnicode may have changed.
        _service.UpdateFileNamePreviews(_items, FileNameTemplate, RemoveInvisibleUnicode);
    }

    /// <summary>
    /// Adds or overwrites the profile under this name, makes it active and saves the store at once.
    /// </summary>
    private void SaveProfile(string name)
    {
        _store.Profiles[name] = CurrentSettings();
        _store.ActiveProfile = name;
        if (!Profiles.Contains(name)) Profiles.Add(name);
        ActiveProfile = name;
        _service.SaveSettingsStore(_store);
    }

    /// <summary>
    /// After removal the first remaining name in Profiles is applied and stored as active.
    /// </summary>
    private void DeleteProfile()
    {
        // The last profile stays: the window always works on one.
        if (_store.Profiles.Count <= 1) return;
        _store.Profiles.Remove(ActiveProfile);
        Profiles.Remove(ActiveProfile);
        Apply(Profiles[0]);
        _store.ActiveProfile = ActiveProfile;
        _service.SaveSettingsStore(_store);
    }

    private void SaveSet(string name)
    {
        // Stores sheet numbers, not element ids, so ApplySet matches leaves by Number.
        var set = new SheetSelectionSet { Name = name, IsOwn = true, SheetNumbers = CheckedItems().Select(i => i.Number).ToList() };
        // Only an own set of the same name is replaced; a model set with that name stays beside
        // the new one.
        var old = SheetSets.FirstOrDefault(s => s.IsOwn && s.Name == name);
        if (old != null) SheetSets.Remove(old);
        SheetSets.Add(set);
        // Only own sets are written to the document; model sets are left as they are.
        _service.SaveOwnSheetSets(_document, SheetSets.Where(s => s.IsOwn).ToList());
    }

    /// <summary>
    /// Sets every leaf: sheets in the set are checked, all others unchecked; numbers with no sheet
    /// in the tree are ignored.
    /// </summary>
    private void ApplySet(SheetSelectionSet set)
    {
        if (set == null) return;
        var numbers = new HashSet<string>(set.SheetNumbers);
        foreach (var leaf in Leaves()) leaf.IsChecked = numbers.Contains(leaf.Item.Number);
    }

    private void DeleteSet(SheetSelectionSet set)
    {
        // Sets of the model belong to Revit's print settings and are not removed from here.
        if (set == null || !set.IsOwn) return;
        SheetSets.Remove(set);
        _service.SaveOwnSheetSets(_document, SheetSets.Where(s => s.IsOwn).ToList());
    }

    /// <summary>
    /// Enumerated lazily, so each call walks the current tree again.
    /// </summary>
    private IEnumerable<SheetTreeNode> Leaves() => SheetTree.SelectMany(n => n.Leaves());

    /// <summary>
    /// Shows each parameter with its value on a sample sheet: the first checked sheet, else the
    /// first sheet in the tree.
    /// </summary>
    private void FillParamEntries()
    {
        ParamEntries.Clear();
        var sample = CheckedItems().FirstOrDefault() ?? _items.FirstOrDefault();
        var sources = _paramSource == ExportParamSource.All
            ? new[] { ExportParamSource.Sheet, ExportParamSource.Project, ExportParamSource.TitleBlock }
            : new[] { _paramSource };
        foreach (var source in sources)
        {
            // Case-insensitive substring match in the current culture: a query "num" matches
            // "Sheet Number".
            var names = _paramNames[source].Where(n => n.IndexOf(ParamQuery, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            // A source with no matches gets no header, so empty groups never appear.
            if (names.Count == 0) continue;
            // The group header carries the place's title in Name, which the list shows.
            ParamEntries.Add(new ExportParamEntry { Source = source, IsHeader = true, Name = ExportParamTokens.Title(source) });
            // With no sheets at all the values are empty; the Sheet source and any other fall to
            // SheetValues.
            var values = sample == null ? new Dictionary<string, string>() : source switch
            {
                ExportParamSource.Project => sample.ProjectValues,
                ExportParamSource.TitleBlock => sample.TitleBlockValues,
                _ => sample.SheetValues,
            };
            foreach (var name in names)
                ParamEntries.Add(new ExportParamEntry { Source = source, Name = name, Value = values.TryGetValue(name, out var v) ? v : string.Empty });
        }
    }

    private static string AskNameInDialog(string title, string prompt, string value)
    {
        var dialog = new InputDialog(title, prompt, value, "Сохранить");
        // Any close other than confirming returns null, which the callers treat as cancel.
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private static ExistingFilesAction AskExistingInPrompt(IReadOnlyList<PlannedExportFile> existing)
    {
        // The prompt is modal; its Action holds the user's answer after it closes.
        var prompt = new OverwritePromptView { DataContext = existing };
        prompt.ShowDialog();
        return prompt.Action;
    }

    private static void ShowResultWindow(ExportResultViewModel result) =>
        new ExportResultView { DataContext = result }.Show();

    /// <summary>Reports straight into the status line: the export runs on the window's own thread.</summary>
    private sealed class StatusProgress : IProgress<ExportProgress>
    {
        private readonly ExportSheetsViewModel _owner;

        /// <summary>
        /// Holds the window so Report can write its Status directly.
        /// </summary>
        public StatusProgress(ExportSheetsViewModel owner) => _owner = owner;

        /// <summary>
        /// Example: Done 3, Total 10, Current "A101" gives "Экспорт: 3 из 10 — A101"; an empty
        /// Current omits the dash part.
        /// </summary>
        public void Report(ExportProgress value) =>
            _owner.Status = value.Current.Length > 0
                ? $"Экспорт: {value.Done} из {value.Total} — {value.Current}"
                : $"Экспорт: {value.Done} из {value.Total}";
    }
}
