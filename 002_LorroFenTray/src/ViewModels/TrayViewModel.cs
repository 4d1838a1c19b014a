/*
 * Backs a tray UI with two parts: Revit versions, each holding an editable server list, and
 * Windows VPN connections. TrayViewModel owns one RevitServerManager and builds one
 * VersionViewModel per available version, handing each the same manager; each VersionViewModel
 * loads its servers as soon as it is built. VPN data lives in a single VpnManager whose
 * Connections collection is exposed directly, filled asynchronously after construction and
 * re-polled by a 10-second timer. Commands also cover launch-at-startup registration, relaunching
 * with elevation and saving every version at once.
 */
using LorroFen.Tray.Models;
using LorroFen.Tray.Models.Vpn;
using LorroFen.Tray.Services;
using LorroFen.Tray.Services.Vpn;
using LorroFen.Tray.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;

namespace LorroFen.Tray.ViewModels;

public partial class TrayViewModel : ObservableObject
{
    /// <summary>
    /// Placeholder shown first in the VPN combo; it is not taken from _vpnManager.Connections and
    /// is only prepended by VpnConnectionsForCombo.
    /// </summary>
    public static readonly VpnConnection NoneConnection = new VpnConnection
    {
        Name = "(нет)",
        Type = VpnType.Windows
    };
    private readonly RevitServerManager _manager = new();
    private readonly VpnManager _vpnManager = new();
    private readonly System.Windows.Threading.DispatcherTimer _vpnRefreshTimer;

    [ObservableProperty] private ObservableCollection<VersionViewModel> _versions = new();
    [ObservableProperty] private bool _isWindowVisible;
    [ObservableProperty] private bool _isStartupEnabled;
    [ObservableProperty] private bool _isNotAdministrator;


    public ObservableCollection<VpnConnection> VpnConnections => _vpnManager.Connections;
    /// <summary>
    /// Rebuilt on every enumeration, so it reflects the current Connections, but nothing in this
    /// class raises a change notification for this property.
    /// </summary>
    public IEnumerable<VpnConnection> VpnConnectionsForCombo
    {
        get
        {
            yield return NoneConnection;
            foreach (var conn in _vpnManager.Connections)
                yield return conn;
        }
    }


    public TrayViewModel()
    {
        
        // Checked once at construction; RestartAsAdmin is the way to change it.
        IsNotAdministrator = !IsRunAsAdministrator();
        
        // Both branches end with startup registered and IsStartupEnabled true, so every launch
        // registers startup.
        IsStartupEnabled = StartupService.IsStartupEnabled();
        if (IsStartupEnabled)
        {
            StartupService.EnableStartup();
        }
        else
        {
            StartupService.EnableStartup();
            IsStartupEnabled = true;
        }
        
        LoadVersions();
        // Not awaited, so the constructor returns before the connection refresh finishes.
        InitializeVpnAsync(); 
        
        _vpnRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        // Runs on the UI thread every 10 seconds, including while a toggle below is still in
        // progress.
        _vpnRefreshTimer.Tick += async (s, e) =>
        {
            if (_vpnManager != null)
                await _vpnManager.RefreshStatusesAsync();
        };
        _vpnRefreshTimer.Start();
        
    }
    
    
    private async Task InitializeVpnAsync()
    {
        await _vpnManager.RefreshConnectionsAsync();
    }

    private void LoadVersions()
    {
        foreach (var version in _manager.GetAvailableRevitVersions())
        {
            Versions.Add(new VersionViewModel(version, _manager));
        }
    }

    [RelayCommand]
    private void ShowWindow() => IsWindowVisible = true;

    [RelayCommand]
    private void HideWindow() => IsWindowVisible = false;

    [RelayCommand]
    private async Task RefreshVpnStatusesAsync()
    {
        await _vpnManager.RefreshConnectionsAsync();
    }
    
    [RelayCommand]
    private void OpenVpnManager()
    {
        // A new window and view model are created on each call, both sharing this instance's
        // _vpnManager.
        var dialog = new Views.VpnManagerWindow(new VpnManagerViewModel(_vpnManager));
        dialog.Show();
    }

    [RelayCommand]
    private async Task ToggleVpnConnectionAsync(VpnConnection connection)
    {
        if (connection == null) return;
        // The busy flags act as a guard: a repeated click during a connect or disconnect is
        // ignored.
        if (connection.IsConnecting || connection.IsDisconnecting) return;

        try
        {
            // The direction is chosen from IsConnected at the moment of the click.
            if (connection.IsConnected)
            {
                connection.IsDisconnecting = true;
                await _vpnManager.DisconnectAsync(connection);
            }
            else
            {
                connection.IsConnecting = true;
                await _vpnManager.ConnectAsync(connection);
            }
            // Обновляем статусы сразу
            await Task.Delay(1000);
            // Waits one second after the connect or disconnect call, then polls statuses.
            await _vpnManager.RefreshStatusesAsync();
        }
        finally
        {
            // Clearing the flags in finally unlocks the connection even if ConnectAsync or
            // DisconnectAsync throws; the exception still reaches the command.
            connection.IsConnecting = false;
            connection.IsDisconnecting = false;
        }
    }

    [RelayCommand]
    private void ToggleStartup()
    {
        if (IsStartupEnabled)
            StartupService.DisableStartup();
        else
            StartupService.EnableStartup();

        // Re-reads the registration instead of flipping the flag, so a failed enable or disable
        // leaves the real state shown.
        IsStartupEnabled = StartupService.IsStartupEnabled();
    }

    [RelayCommand]
    private void RestartAsAdmin()
    {
        // Falls back to a bare file name when the main module path is unavailable; shell execute
        // with the "runas" verb asks Windows for elevation.
        var startInfo = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "LorroFen.Tray.exe")
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        try
        {
            System.Diagnostics.Process.Start(startInfo);
            // Shutdown happens only after Start succeeds; a declined elevation prompt makes Start
            // throw, and the catch keeps this instance running.
            Application.Current.Shutdown();
        }
        catch
        {
            // Пользователь отменил UAC
        }
    }

    [RelayCommand]
    private void Exit()
    {
        Application.Current.Shutdown();
    }
    
    [RelayCommand]
    private void SaveAll()
    {
        // Each version saves through its own command, giving one SaveServers call per version.
        foreach (var v in Versions)
            v.SaveCommand.Execute(null); // будет сохранять все отображаемые сервера
    }
    
    private static bool IsRunAsAdministrator()
    {
        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
        {
            System.Security.Principal.WindowsPrincipal principal =
                new System.Security.Principal.WindowsPrincipal(identity);
            // Under UAC, an administrator running without elevation gets false here.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }
}

public partial class VersionViewModel : ObservableObject
{
    /// <summary>
    /// Per-version server list, edited in memory and written only by Save.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ServerConfig> _servers = new();
    public string Version => _version;

    private readonly RevitServerManager _manager;
    private readonly string _version;

    public VersionViewModel(string version, RevitServerManager manager)
    {
        _version = version;
        _manager = manager;
        Load();
    }

    public void Load()
    {
        // Replaces the whole collection, so bindings follow through the Servers change
        // notification, and references to the old collection stop seeing updates.
        Servers = new ObservableCollection<ServerConfig>(_manager.LoadServers(_version));
    }

    [RelayCommand]
    private void Save()
    {
        // Passes a list copy in the current display order, which MoveUp and MoveDown control.
        _manager.SaveServers(_version, Servers.ToList());
    }

    [RelayCommand]
    private void AddServer()
    {
        // Placeholder values only; nothing is persisted until Save runs.
        Servers.Add(new ServerConfig { Host = "new-server", IsEnabled = true, Label = "New Project" });
    }

    [RelayCommand]
    private void RemoveServer(ServerConfig server)
    {
        if (server != null) Servers.Remove(server);
    }

    [RelayCommand]
    private void MoveUp(ServerConfig server)
    {
        if (server == null) return;
        int index = Servers.IndexOf(server);
        // For example, index 2 moves to 1; the top item, at index 0, stays in place.
        if (index > 0)
            Servers.Move(index, index - 1);
    }

    [RelayCommand]
    private void MoveDown(ServerConfig server)
    {
        if (server == null) return;
        int index = Servers.IndexOf(server);
        // For example, with 3 servers, index 1 moves to 2, while index 2 is last and stays in
        // place.
        if (index < Servers.Count - 1)
            Servers.Move(index, index + 1);
    }
}
