/*
 * Lets the user pick a folder on a Revit Server host from a tree that loads on demand. Each
 * RsNodeViewModel starts with a shared placeholder child. When a node is expanded for the first
 * time, its LoadAsync asks the owning browse view model to read the folder on a worker thread. The
 * placeholder is then replaced by subfolder nodes sorted by name, and the folder's model names are
 * listed. The browse view model turns read errors into status text and asks the browser to
 * prefetch children after each successful read. It copies the selected node's path into
 * SelectedPath. Ok and Cancel set the dialog result of the window passed as the command parameter
 * and close it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.RevitServer;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;

namespace LorroFen.ViewModels.BIM;

/// <summary>
/// Окно выбора папки на Revit Server: дерево папок с моделями, вложенные папки читаются
/// при раскрытии (вне потока окна), соседние — заранее.
/// </summary>
public sealed partial class RevitServerBrowseViewModel : ObservableObject
{
    private readonly IRevitServerBrowser _browser;

    [ObservableProperty] private RsNodeViewModel? _selectedNode;
    [ObservableProperty] private string _selectedPath;
    [ObservableProperty] private string _statusText = string.Empty;

    public RevitServerBrowseViewModel(IRevitServerBrowser browser, string host, string initialFolder)
    {
        _browser = browser;
        Host = host;
        // The normalized initial folder stays in SelectedPath until the user selects a node.
        _selectedPath = RsPath.Normalize(initialFolder);
        // The single root node has an empty path and shows the host as its name.
        Root = new RsNodeViewModel(this, host, string.Empty);
        Roots = new ObservableCollection<RsNodeViewModel> { Root };
    }

    public string Host { get; }

    public RsNodeViewModel Root { get; }

    public ObservableCollection<RsNodeViewModel> Roots { get; }

    /// <summary>Читает корень сервера и раскрывает его.</summary>
    public async Task LoadAsync()
    {
        await Root.LoadAsync();
        // Expanding after the load finds _loaded already true, so the expand handler does not read
        // the root again.
        Root.IsExpanded = true;
    }

    partial void OnSelectedNodeChanged(RsNodeViewModel? value)
    {
        // A null selection leaves SelectedPath unchanged, so the last chosen or typed path is
        // kept.
        if (value != null)
        {
            SelectedPath = value.Path;
        }
    }

    /// <summary>Содержимое папки; ошибка показывается в строке состояния.</summary>
    internal async Task<RsFolderContents> ReadAsync(string path)
    {
        (RsFolderContents contents, string error) = await Task.Run(() =>
        {
            try
            {
                // Runs on a worker thread. Any exception from the browser becomes an empty result
                // plus a message, so the await never throws from here.
                RsFolderContents c = _browser.GetContents(Host, path, out string e);
                return (c, e);
            }
            catch (System.Exception ex)
            {
                return (RsFolderContents.Empty, "Ответ сервера не разобран: " + ex.Message);
            }
        });
        // For example, path "A/B" with 2 folders and 5 models shows "A/B: папок 2, моделей 5". The
        // root, whose path is empty, shows the host name instead.
        StatusText = error.Length > 0
            ? error
            : $"{(path.Length == 0 ? Host : path)}: папок {contents.Folders.Count}, моделей {contents.Models.Count}";
        if (error.Length == 0)
        {
            // Prefetching is requested only after a read with no error.
            _browser.PrefetchChildren(Host, path);
        }

        return contents;
    }

    [RelayCommand]
    private static void Ok(Window window)
    {
        window.DialogResult = true;
        window.Close();
    }

    [RelayCommand]
    private static void Cancel(Window window)
    {
        window.DialogResult = false;
        window.Close();
    }
}

/// <summary>Папка дерева Revit Server: вложенные папки читаются при первом раскрытии.</summary>
public sealed partial class RsNodeViewModel : ObservableObject
{
    /// <summary>
    /// A single shared instance with no owner: its LoadAsync returns at once, and it gets no
    /// placeholder of its own.
    /// </summary>
    private static readonly RsNodeViewModel Placeholder = new(null, "…", string.Empty);

    private readonly RevitServerBrowseViewModel? _owner;
    private bool _loaded;

    [ObservableProperty] private bool _isExpanded;

    public RsNodeViewModel(RevitServerBrowseViewModel? owner, string name, string path)
    {
        _owner = owner;
        Name = name;
        Path = path;
        if (owner != null)
        {
            // Заглушка даёт дереву стрелку раскрытия, пока папка не прочитана.
            Children.Add(Placeholder);
        }
    }

    public string Name { get; }

    /// <summary>Путь от корня сервера: "A/B"; "" — корень.</summary>
    public string Path { get; }

    public ObservableCollection<RsNodeViewModel> Children { get; } = new();

    /// <summary>Модели папки (имена файлов).</summary>
    public ObservableCollection<string> Models { get; } = new();

    partial void OnIsExpandedChanged(bool value)
    {
        if (value && !_loaded)
        {
            // The task is not awaited because ReadAsync already turns read errors into status
            // text.
            _ = LoadAsync();
        }
    }

    public async Task LoadAsync()
    {
        if (_owner == null || _loaded)
        {
            return;
        }

        // Set before the await, so expanding again while the read runs does not start a second
        // read. After this point the node is not read again, even if the read reported an error.
        _loaded = true;
        RsFolderContents contents = await _owner.ReadAsync(Path);
        // Clearing removes the placeholder before the real subfolders are added.
        Children.Clear();
        // Folders are sorted by name ignoring case; models keep the order the server returned.
        foreach (RsFolderInfo folder in contents.Folders.OrderBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase))
        {
            Children.Add(new RsNodeViewModel(_owner, folder.Name, folder.Path));
        }

        Models.Clear();
        foreach (RsModelInfo model in contents.Models)
        {
            Models.Add(model.Name);
        }
    }

    public override string ToString() => Name;
}
