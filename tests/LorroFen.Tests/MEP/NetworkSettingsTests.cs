/*
 * Checks that the network tool settings are written to and read back from their JSON file under
 * the application data folder. It also checks that the window's view model turns its fields and
 * option rows into settings, and that a bad angle or a broken file falls back to older or default
 * values. A module initializer redirects the config folder to a per-process temp folder before any
 * test runs.
 */
using System.Runtime.CompilerServices;
using LorroFen.Models.MEP;
using LorroFen.Services.MEP;
using LorroFen.ViewModels.MEP;

namespace LorroFen.Tests.MEP;

public class NetworkSettingsTests
{
    /// <summary>The settings files live under the user's application data: the tests get their own.</summary>
    [ModuleInitializer]
    internal static void OwnAppData()
    {
        // GetFolderPath answers "" for a folder that does not exist, so it is made first.
        var config = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "LorroFen.Tests." + Environment.ProcessId, "config")).FullName;
        // On Unix .NET resolves SpecialFolder.ApplicationData from XDG_CONFIG_HOME, so
        // SettingsFile below lands in this temp folder. The process id keeps concurrent runs
        // apart.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "network_tools.json");

    [Fact]
    public void Settings_SavedFromTheWindow_LoadBack_AndABadAngleKeepsTheOldOne()
    {
        // With no file, Load gives its defaults, in which all three switches are on.
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        var loaded = NetworkToolsSettingsService.Load();
        Assert.True(loaded.Repeat && loaded.PickTargetFirst && loaded.MergeSameSize);

        // The angle typed with a comma is read back below as 12.5.
        var vm = new NetworkToolsSettingsViewModel(loaded) { Repeat = false, MergeSameSize = false, AngleText = "12,5" };
        // Selecting the order option at index 1 turns PickTargetFirst off.
        vm.OrderOptions[1].IsSelected = true;
        Assert.False(vm.PickTargetFirst);
        Assert.True(vm.AngleValid);
        NetworkToolsSettingsService.Save(vm.ToSettings(loaded));

        var again = NetworkToolsSettingsService.Load();
        Assert.False(again.Repeat || again.PickTargetFirst || again.MergeSameSize);
        Assert.Equal(12.5, again.RotateAngleDeg);

        // A zero angle is not valid, so ToSettings keeps the 12.5 from the settings it is given.
        var zero = new NetworkToolsSettingsViewModel(again) { AngleText = "0" };
        Assert.False(zero.AngleValid);
        Assert.Equal(12.5, zero.ToSettings(again).RotateAngleDeg);

        // Text that is not JSON makes Load return defaults, with Repeat on, instead of throwing.
        File.WriteAllText(SettingsFile, "{ broken");
        Assert.True(NetworkToolsSettingsService.Load().Repeat);
    }
}
