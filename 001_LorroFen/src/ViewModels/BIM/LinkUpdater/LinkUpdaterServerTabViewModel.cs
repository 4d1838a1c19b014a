/*
 * Revit Server tab of the link updater. Host, folder and subfolder flag choose where models are
 * looked for. Reads run on a worker thread, and IsBusy blocks a second read. ReadServerFolder is
 * the only way to get the server listing: Scan feeds its result into the base class matching,
 * while AddLinks uses it only for the add dialog. Host, folder and flag are written to the
 * settings whenever a path is applied or a read starts, and the folder is always stored in
 * normalised form.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.LinkUpdater;
using LorroFen.Core.RevitServer;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;
using LorroFen.Views.BIM;

namespace LorroFen.ViewModels.BIM;

/// <summary>
/// Вкладка «Revit Server»: новые файлы связей ищутся в папке сервера. Запросы к серверу
/// идут вне потока окна — ответ может занять до 90 с.
/// </summary>
public sealed partial class LinkUpdaterServerTabViewModel : LinkUpdaterTabViewModelBase
{
    private readonly IRevitServerBrowser _browser;
    /// <summary>
    /// The last normalised path that was applied and saved; it lets ApplyManualPath skip repeats.
    /// </summary>
    private string _appliedFolder;
    /// <summary>
    /// CancelScan sets this on the window's thread, and the scan running in Task.Run polls it.
    /// volatile makes sure each poll sees the latest value.
    /// </summary>
    private volatile bool _cancelRequested;

    [ObservableProperty] private string _host;
    [ObservableProperty] private string _folder;
    [ObservableProperty] private bool _includeSubfolders;

    public LinkUpdaterServerTabViewModel(LinkUpdaterViewModel owner, IRevitServerBrowser browser) : base(owner)
    {
        _browser = browser;
        Servers = new ObservableCollection<RevitServerEntry>(browser.GetServers());
        _host = owner.Settings.RevitServerHost;
        // With no saved host the first listed server is taken. If no servers are listed, the host
        // stays as saved.
        if (string.IsNullOrWhiteSpace(_host) && Servers.Count > 0)
        {
            _host = Servers[0].Host;
        }

        _folder = _appliedFolder = RsPath.Normalize(owner.Settings.RevitServerFolder);
        _includeSubfolders = owner.Settings.RevitServerIncludeSubfolders;
    }

    public override string ColumnsKey => "server";

    /// <summary>Серверы из rsn.ini для выбранной версии Revit.</summary>
    public ObservableCollection<RevitServerEntry> Servers { get; }

    /// <summary>
    /// Путь, введённый вручную: приводится к каноническому виду и запоминается. Повтор с тем
    /// же путём ничего не делает (срабатывает и по Enter, и по уходу фокуса).
    /// </summary>
    [RelayCommand]
    private void ApplyManualPath()
    {
        string normalized = RsPath.Normalize(Folder);
        Folder = normalized;
        if (normalized == _appliedFolder)
        {
            return;
        }

        _appliedFolder = normalized;
        SaveServerSettings();
        // An empty normalised path means the server root.
        StatusText = normalized.Length == 0 ? "Папка: корень сервера" : "Папка: " + normalized;
    }

    private void SaveServerSettings()
    {
        Owner.Settings.RevitServerHost = (Host ?? string.Empty).Trim();
        Owner.Settings.RevitServerFolder = RsPath.Normalize(Folder);
        Owner.Settings.RevitServerIncludeSubfolders = IncludeSubfolders;
        Owner.SaveSettings();
    }

    [RelayCommand]
    private async Task Connect()
    {
        string host = (Host ?? string.Empty).Trim();
        IsBusy = true;
        StatusText = $"Подключение к {host}…";
        try
        {
            (bool ok, string error) = await Task.Run(() => (_browser.TryConnect(host, out string e), e));
            StatusText = ok ? $"Сервер {host} доступен" : error;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Browse(Window owner)
    {
        var vm = new RevitServerBrowseViewModel(_browser, (Host ?? string.Empty).Trim(), Folder);
        var view = new RevitServerBrowseView { DataContext = vm, Owner = owner };
        // Loading is started but not awaited, so the modal dialog opens without waiting for it.
        _ = vm.LoadAsync();
        if (view.ShowDialog() == true)
        {
            Folder = vm.SelectedPath;
            // ApplyManualPath normalises and saves the picked path the same way as a typed one.
            ApplyManualPath();
        }
    }

    /// <summary>Обходит папку сервера и сопоставляет найденные модели со связями.</summary>
    [RelayCommand]
    public async Task Scan()
    {
        (IReadOnlyList<ScannedFile> files, string error) = await ReadServerFolder();
        // A failed read that found nothing leaves the previous scan in place. A partial read is
        // applied, and its error is appended to the count status, e.g. «Найдено файлов: 3. Связей
        // с найденным файлом: 1» followed by «. » and the reason.
        if (files.Count > 0 || error.Length == 0)
        {
            ApplyScan(files);
        }

        if (error.Length > 0)
        {
            StatusText = files.Count > 0 ? StatusText + ". " + error : error;
        }
    }

    [RelayCommand]
    private void CancelScan() => _cancelRequested = true;

    /// <summary>Модели папки сервера и причина, если прочитано не всё.</summary>
    private async Task<(IReadOnlyList<ScannedFile> files, string error)> ReadServerFolder()
    {
        // Connect also sets IsBusy, so a read requested during a connect or another read returns
        // no files with this message and does not start.
        if (IsBusy)
        {
            return (System.Array.Empty<ScannedFile>(), "Идёт чтение сервера");
        }

        // Values are read from the bound properties before the worker starts, so edits made in the
        // window during a scan don't affect it.
        string host = (Host ?? string.Empty).Trim();
        string folder = RsPath.Normalize(Folder);
        bool recursive = IncludeSubfolders;
        SaveServerSettings();
        // Cleared before each read, so a cancel left over from an earlier scan doesn't stop this
        // one.
        _cancelRequested = false;
        IsBusy = true;
        try
        {
            return await Task.Run(() =>
            {
                // The progress callback writes each path being read into StatusText from the
                // worker thread; the cancel callback polls the flag.
                IReadOnlyList<ScannedFile> found = _browser.ScanFolder(host, folder, recursive,
                    path => StatusText = "Чтение: " + path, () => _cancelRequested, out string e);
                return (found, e);
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddLinks(Window owner)
    {
        // The last scan is reused if there is one. Otherwise the server is read just for this
        // dialog, without ApplyScan, so the table's matches are left as they are.
        IReadOnlyList<ScannedFile> files = ScannedFiles;
        if (files.Count == 0)
        {
            (files, string error) = await ReadServerFolder();
            if (error.Length > 0)
            {
                StatusText = error;
            }
        }

        ShowAddLinks(owner, files);
    }
}
