using Autodesk.Revit.UI;
using Autodesk.Windows;
using LorroFen.Config;
using LorroFen.Core.RadialMenu;
using LorroFen.Services.Common;
using LorroFen.ViewModels.RadialMenu;
using RibbonButton = Autodesk.Windows.RibbonButton;
using RibbonItem = Autodesk.Windows.RibbonItem;

namespace LorroFen.Tests.RadialMenu;

/// <summary>
/// The settings and usage files live under the user's application data; each test points it at a
/// temporary folder. Host's settings and usage services are one for the run and fix their file (and
/// keep what they read) when built, so the tests build their own; the discovery comes from Host.
/// </summary>
public sealed class RadialMenuTests : IDisposable
{
    private readonly string _appData = Directory.CreateTempSubdirectory("lorrofen-radial").FullName;
    private readonly string _oldAppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public RadialMenuTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldAppData);
        ComponentManager.Ribbon = null;
        Directory.Delete(_appData, true);
    }

    private string ConfigDir => Path.Combine(_appData, "LorroFen", "Config");

    /// <summary>The host's ribbon: a Revit tab with a split button and a row, and the add-in's tab.</summary>
    private static void BuildRibbon()
    {
        var wall = new RibbonButton { Id = "ID_OBJECTS_WALL", Name = "Wall", Text = "Стена", ToolTip = new RibbonToolTip { Title = "Стена", Content = "Создаёт стену" } };
        var split = new RibbonSplitButton { Id = "ID_SPLIT_DOOR", Text = "Дверь" };
        split.Items.Add(new RibbonButton { Id = "ID_OBJECTS_DOOR", Name = "Door", Text = "Дверь" });
        split.Items.Add(new RibbonButton { Id = "ID_OBJECTS_WINDOW", Name = "Window", Text = "Окно" });
        var row = new RibbonRowPanel();
        row.Items.Add(new RibbonButton { Id = "ID_OBJECTS_ROOF", Name = "Roof", Text = "Крыша" });
        var build = new RibbonPanelSource { Title = "Построение" };
        build.Items.Add(wall);
        build.Items.Add(split);
        build.Items.Add(row);
        build.Items.Add(new RibbonItem { Id = "separator1" });

        // The add-in's button as the host shows it (its id: tab%panel%button name).
        var bim = new RibbonPanelSource { Title = "BIM" };
        bim.Items.Add(new RibbonButton
        {
            Id = "LorroFen%BIM%CreateLevelsCommand", Name = "CreateLevelsCommand",
            Text = "Создать\nуровни", ToolTip = "Уровни вручную или из связи"
        });

        var revitTab = new RibbonTab { Id = "Architecture", Title = "Архитектура" };
        revitTab.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = build });
        var lorroFen = new RibbonTab { Id = "LorroFen", Title = "LorroFen" };
        lorroFen.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = bim });
        ComponentManager.Ribbon = new RibbonControl();
        ComponentManager.Ribbon.Tabs.Add(revitTab);
        ComponentManager.Ribbon.Tabs.Add(lorroFen);
    }

    [Fact]
    public void Discovery_ListsTheRibbonsButtonsByTabAndPanel_AndFindsOneById()
    {
        BuildRibbon();
        var discovery = TestHost.Get<ICommandDiscoveryService>();

        var groups = discovery.GetAvailableCommands(new UIApplication());

        Assert.Equal([("Архитектура", "Построение"), ("LorroFen", "BIM")], groups.Select(g => (g.TabName, g.PanelName)));
        Assert.Equal(["ID_OBJECTS_WALL", "ID_OBJECTS_DOOR", "ID_OBJECTS_WINDOW", "ID_OBJECTS_ROOF"], groups[0].Commands.Select(c => c.CommandId));
        Assert.Equal("Создаёт стену", groups[0].Commands[0].ToolTip);
        var levels = Assert.Single(groups[1].Commands);
        Assert.Equal(("Создать уровни", "Уровни вручную или из связи"), (levels.Text, levels.ToolTip));

        var found = discovery.FindCommand("ID_OBJECTS_WINDOW");
        Assert.Equal(("Window", "Окно"), (found.Name, found.Text));
        Assert.Null(discovery.FindCommand("ID_GONE"));
        // A button added after start is found without a rescan being asked for.
        ComponentManager.Ribbon.Tabs[1].Panels[0].Source.Items.Add(new RibbonButton { Id = "ID_LATE", Text = "Поздняя" });
        Assert.Equal("Поздняя", discovery.FindCommand("ID_LATE").Text);
    }

    [Fact]
    public void UsageTracker_RanksExecutedRibbonCommandsByCount_LeavingOutExcludedAndSeparators()
    {
        var stats = new CommandUsageStatsService();
        CommandUsageTracker.Start(stats, typeof(LorroFen.Commands.StartupCommand));
        try
        {
            void Run(string id, string name = null) => ComponentManager.RaiseItemExecuted(new RibbonButton { Id = id, Name = name });
            Run("ID_OBJECTS_WALL");
            Run("ID_OBJECTS_DOOR");
            Run("ID_OBJECTS_WALL");
            Run("separator2");
            Run("CustomCtrl_%Startup", typeof(LorroFen.Commands.StartupCommand).FullName);
            Run("ID_OBJECTS_WALL");
        }
        finally
        {
            CommandUsageTracker.Stop();
        }

        Assert.Equal([("ID_OBJECTS_WALL", 3), ("ID_OBJECTS_DOOR", 1)], stats.GetRanked().Select(u => (u.CommandId, u.Count)));
        // Stop flushed the counts: a new service reads them back.
        Assert.Equal(3, new CommandUsageStatsService().GetRanked()[0].Count);
    }

    [Fact]
    public void Settings_AnOldConfigsItemsLandInPreset1_AndAnAssignedSlotIsSavedAndLoadsBack()
    {
        BuildRibbon();
        Directory.CreateDirectory(ConfigDir);
        // A config of the older form: one list of items, no presets.
        File.WriteAllText(Path.Combine(ConfigDir, "RadialMenuConfig.json"),
            """{"ShortcutKey":"Q","ShortcutModifiers":"Alt","Items":[{"SlotIndex":1,"CommandId":"ID_OBJECTS_WALL","Title":"Стена"}]}""");
        var configService = new RadialMenuConfigService();
        var discovery = TestHost.Get<ICommandDiscoveryService>();
        var vm = new RadialMenuSettingsViewModel(configService, discovery.GetAvailableCommands(new UIApplication()),
            new CommandUsageStatsService(), discovery);

        Assert.Equal("ID_OBJECTS_WALL", vm.Preset1Slots[1].CommandId);
        Assert.Equal(8, vm.Preset1Slots.Count);

        vm.ActivePresetTabIndex = 1;
        vm.SelectedGroup = vm.TabGroups[0].Panels[0];
        vm.SelectedCommand = vm.SelectedGroup.Commands[2];
        vm.SelectedSlot = vm.Preset2Slots[4];
        vm.AssignCommand.Execute(null);
        Assert.Equal(("ID_OBJECTS_WINDOW", "Окно"), (vm.Preset2Slots[4].CommandId, vm.Preset2Slots[4].Title));
        Assert.Same(vm.Preset2Slots[4], vm.SelectedSlot);

        // SaveAndClose takes the WPF window it closes, which the tests cannot load; its saving half
        // is done here the way it does it.
        var config = configService.GetConfig();
        config.Presets[1].Items = vm.Preset2Slots.Where(x => !string.IsNullOrEmpty(x.CommandId)).ToList();
        configService.SaveConfig(config);

        var loaded = new RadialMenuConfigService().GetConfig();
        Assert.Null(loaded.Items);
        Assert.Equal(["ID_OBJECTS_WALL"], loaded.Presets[0].Items.Select(i => i.CommandId));
        Assert.Equal([(4, "ID_OBJECTS_WINDOW")], loaded.Presets[1].Items.Select(i => (i.SlotIndex, i.CommandId)));
        Assert.Equal(("Q", "Alt"), (loaded.ShortcutKey, loaded.ShortcutModifiers));
    }

    [Fact]
    public void MenuChoice_IsPostedToTheHostWhenTheEventRuns_AndAnIdTheHostDoesNotKnowIsNot()
    {
        BuildRibbon();
        var host = new UIApplication();
        var config = new RadialMenuConfig();
        config.Presets[0].Items.Add(new RadialMenuItemConfig { SlotIndex = 0, CommandId = "ID_OBJECTS_WALL", Title = "Стена" });
        config.Presets[0].Items.Add(new RadialMenuItemConfig { SlotIndex = 1, CommandId = "ID_OBJECTS_DOOR", Title = "Дверь" });
        var closed = false;
        var menu = new RadialMenuViewModel(config, null, () => closed = true);
        var handler = new RadialMenuExternalEvent();
        var externalEvent = ExternalEvent.Create(handler);

        menu.ExecuteItemCommand.Execute(menu.Items[1].Config);
        Assert.True(closed);
        // What the menu window's Closed handler does.
        handler.SetCommandToExecute(menu.SelectedCommandId);
        externalEvent.Raise();
        // A raise with no new choice posts nothing more.
        externalEvent.Raise();
        // A button gone from the ribbon since the choice was saved: the host knows no such command.
        handler.SetCommandToExecute("ID_GONE");
        externalEvent.Raise();

        Assert.Equal(["ID_OBJECTS_DOOR"], host.Posted.Select(c => c.Name));
    }
}
