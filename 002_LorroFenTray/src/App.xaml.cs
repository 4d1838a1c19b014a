/*
 * Starts the tray app as a single instance by taking a named system mutex. If another process
 * holds it, processes with the same name are killed and one more attempt is made before giving up.
 * Once the mutex is held, the app switches to explicit shutdown, pulls the view model and tray
 * icon from application resources, shows the icon and builds the main window around the shared
 * view model. Each step appends a timestamped line to a startup log, and any startup exception is
 * logged, shown in a message box and ends the app.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using H.NotifyIcon;
using LorroFen.Tray.Services;
using LorroFen.Tray.ViewModels;
using LorroFen.Tray.Views;
using IO = System.IO;

namespace LorroFen.Tray;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The "Global\" prefix places the mutex in the machine-wide namespace, so instances in other
    /// user sessions also count.
    /// </summary>
    private const string MutexName = "Global\\LorroFen.Tray.SingleInstance";
    private Mutex? _mutex;
    private TaskbarIcon? _notifyIcon;
    private MainWindow? _mainWindow;

    private static readonly string LogPath = IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorroFen Tray", "startup.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log("=== OnStartup begin ===");

        try
        {
            RunStartup();
        }
        catch (Exception ex)
        {
            Log($"FATAL: {ex}");
            System.Windows.MessageBox.Show(
                $"LorroFen.Tray не удалось запустить:\n\n{ex.Message}\n\nПодробности: {LogPath}",
                "LorroFen Tray", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown();
        }
    }

    private void RunStartup()
    {
        Log("Acquiring mutex...");
        // With initiallyOwned true, this process owns the mutex at once when createdNew is true;
        // false means another process already holds it.
        _mutex = new Mutex(true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            Log("Mutex busy — killing stale instances...");
            _mutex.Dispose();
            KillStaleInstances();
            // Gives killed processes time to exit so their mutex is released before the second
            // attempt.
            System.Threading.Thread.Sleep(800);
            _mutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                Log("Mutex still busy after kill — exiting.");
                _mutex.Dispose();
                Shutdown();
                return;
            }
        }

        Log("Mutex acquired.");
        // The app now ends only when Shutdown is called, so hiding the main window does not end
        // it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        Log("FindResource TrayViewModel...");
        var viewModel = FindResource("TrayViewModel") as TrayViewModel;
        if (viewModel is null)
        {
            Log("ERROR: TrayViewModel resource is null — check App.xaml resources.");
            Shutdown();
            return;
        }
        Log("TrayViewModel OK.");

        Log("FindResource NotifyIcon...");
        _notifyIcon = FindResource("NotifyIcon") as TaskbarIcon;
        if (_notifyIcon is null)
        {
            Log("WARNING: NotifyIcon is null!");
        }
        else
        {
            // The icon comes from resources rather than from a window, so it is created explicitly
            // here.
            _notifyIcon.ForceCreate(true);
            Log("NotifyIcon ForceCreate OK.");
        }

        Log("Creating MainWindow...");
        _mainWindow = new MainWindow(viewModel);
        Log("=== OnStartup complete ===");
    }

    private static void Log(string message)
    {
        // Write failures are swallowed so logging cannot break startup or the fatal-error path.
        try
        {
            IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(LogPath)!);
            IO.File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    private static void KillStaleInstances()
    {
        var self = Process.GetCurrentProcess();
        foreach (var proc in Process.GetProcessesByName("LorroFen.Tray"))
        {
            // Skips the current process so it never kills itself.
            if (proc.Id == self.Id) continue;
            // Waits up to 2000 ms per process; a failed kill is ignored.
            try { proc.Kill(); proc.WaitForExit(2000); } catch { }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _notifyIcon?.Dispose();
        if (_mutex is not null)
        {
            // ReleaseMutex throws if the mutex is not owned or already disposed, as after a failed
            // second attempt; that exception is ignored.
            try { _mutex.ReleaseMutex(); } catch { }
            _mutex.Dispose();
        }
        base.OnExit(e);
    }
}
