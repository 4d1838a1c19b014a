using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using LorroFen.Commands.HeatLoss;
using LorroFen.Core.SpaceManager;
using LorroFen.Services.Common;
using LorroFen.Services.HeatLoss.SpaceManager;
using LorroFen.ViewModels.SpaceManager;

namespace LorroFen.Tests.SpaceManager;

public class SpaceManagerTests
{
    /// <summary>
    /// Load always returns defaults, and Save only keeps the last value in memory.
    /// </summary>
    private sealed class MemorySettings : ISpaceManagerSettingsService
    {
        public SpaceManagerSettings Saved;
        public SpaceManagerSettings Load() => new();
        public void Save(SpaceManagerSettings settings) => Saved = settings;
    }

    /// <summary>
    /// Each model change in these tests runs in its own committed transaction.
    /// </summary>
    private static void Change(Document doc, Action work)
    {
        using var t = new Transaction(doc, "test");
        t.Start();
        work();
        t.Commit();
    }

    /// <summary>Two rooms side by side, 10 × 10 ft each, between walls joined at their ends.</summary>
    private static void TwoBays(Document doc, Level level, double x0)
    {
        // This is a 20 × 10 ft outline joined end to end. A middle wall from (10, 0) to (10, 10)
        // splits it into two 10 × 10 ft rooms, which is where the area of 100 comes from.
        var p = new[] { (0, 0), (10, 0), (20, 0), (20, 10), (10, 10), (0, 10) }.Select(q => new XYZ(x0 + q.Item1, q.Item2, 0)).ToArray();
        for (var i = 0; i < p.Length; i++) Wall.Create(doc, Line.CreateBound(p[i], p[(i + 1) % p.Length]), level.Id);
        Wall.Create(doc, Line.CreateBound(p[1], p[4]), level.Id);
    }

    private static SpaceManagerViewModel ViewModel(Document host) =>
        new(new UIApplication(host), TestHost.Get<ISpaceManagerService>(), RevitTaskQueue.Create("SpaceManagerQueue"), new MemorySettings());

    [Fact]
    public async Task SpacesFromLinkRooms_ByRules_SkipThenUpdateTheExisting()
    {
        var link = new Document { Title = "АР" };
        Change(link, () =>
        {
            var level = Level.Create(link, 0);
            TwoBays(link, level, 0);
            var flat = link.Create.NewRoom(level, new UV(5, 5));
            flat.Number = "1";
            flat.Name = "Кухня";
            // The kitchen belongs to apartment 5, and the hall has no apartment number.
            flat.AddParameter("ADSK_Номер квартиры", StorageType.String, "5");
            var hall = link.Create.NewRoom(level, new UV(15, 5));
            hall.Number = "2";
            hall.Name = "Холл";
            hall.AddParameter("ADSK_Номер квартиры", StorageType.String, "");
        });
        var host = new Document();
        Level hostLevel = null;
        Space existing = null;
        Change(host, () =>
        {
            hostLevel = Level.Create(host, 0);
            RevitLinkInstance.Create(host, link, Transform.CreateTranslation(new XYZ(100, 0, 0)));
            // At (105, 5), this space sits on the linked kitchen once the link's 100 ft offset is
            // applied.
            existing = host.Create.NewSpace(hostLevel, new UV(105, 5));
        });

        var vm = ViewModel(host);
        vm.SelectedSource = vm.SourceModels.Single(m => !m.IsCurrent);
        vm.SelectedRuleSet = vm.RuleSets.Single(s => s.Name == SpaceRulePresets.ResidentialAdskName);
        vm.ApplyRuleSetCommand.Execute(null);

        var row = Assert.Single(vm.Levels);
        // There are two linked rooms and one space already on the host level at the same
        // elevation, and that host level becomes the target.
        Assert.Equal((2, 1, hostLevel.Id.Value), (row.RoomCount, row.ExistingCount, row.TargetLevel.Id));
        // The residential rule puts the apartment number in front: room 1 in apartment 5 becomes
        // 5.1, and the hall stays 2.
        Assert.Equal(new[] { "5.1", "2" }, vm.Preview.Select(p => p.Number));

        // In the default mode, the space already on the kitchen is skipped and only the hall gets
        // a new space.
        await vm.CreateCommand.ExecuteAsync(null);

        var spaces = new FilteredElementCollector(host).OfCategory(BuiltInCategory.OST_MEPSpaces).Cast<Space>().ToList();
        var made = Assert.Single(spaces, s => s.Id != existing.Id);
        Assert.Equal(("2", "Холл", 100.0), (made.Number, made.Name, made.Area));
        Assert.StartsWith("Создано: 1, обновлено: 0, пропущено: 1", vm.Status);

        // Update mode rewrites both spaces, including the one just made. The existing space takes
        // the kitchen's number and name.
        vm.ExistingMode = vm.ExistingModes.Single(m => m.Value == ExistingSpaceMode.Update);
        await vm.CreateCommand.ExecuteAsync(null);

        Assert.StartsWith("Создано: 0, обновлено: 2", vm.Status);
        // The apartment rule also writes a parameter the space does not have.
        Assert.Contains("Параметр «ADSK_Номер квартиры»: нет у пространства (1)", vm.Status);
        Assert.Equal(("5.1", "Кухня"), (existing.Number, existing.Name));
    }

    [Fact]
    public async Task SpacesFromRaisedLink_TopFromTheTransformedUpperLevel()
    {
        var link = new Document();
        Change(link, () =>
        {
            var level = Level.Create(link, 0);
            TwoBays(link, level, 0);
            link.Create.NewRoom(level, new UV(5, 5));   // upper limit: its own level + 10 ft
        });
        var host = new Document();
        Level raised = null;
        Change(host, () =>
        {
            Level.Create(host, 0);
            raised = Level.Create(host, 10);
            // The link is raised 10 ft, so its room lands on the host level at 10 ft.
            RevitLinkInstance.Create(host, link, Transform.CreateTranslation(new XYZ(0, 0, 10)));
        });

        var vm = ViewModel(host);
        vm.SelectedSource = vm.SourceModels.Single(m => !m.IsCurrent);
        await vm.CreateCommand.ExecuteAsync(null);

        var space = new FilteredElementCollector(host).OfCategory(BuiltInCategory.OST_MEPSpaces).Cast<Space>().Single();
        // The top is at 20 ft: the room's 10 ft upper limit above its own level, plus the link's
        // 10 ft lift.
        Assert.Equal((raised.Id, 20.0), (space.LevelId, space.UpperLimit.Elevation + space.LimitOffset));
    }

    [Fact]
    public async Task Delete_ProblemSpacesOfTheChosenLevels_ThenByCondition()
    {
        var host = new Document();
        Level first = null, second = null;
        Change(host, () =>
        {
            first = Level.Create(host, 0);
            second = Level.Create(host, 12);
            TwoBays(host, first, 0);
            host.Create.NewSpace(first, new UV(5, 5)).Name = "Кухня";
            host.Create.NewSpace(first, new UV(15, 5)).Name = "Холл";
            host.Create.NewSpace(first, new UV(50, 50));   // outside every wall loop: unbounded
            host.Create.NewSpace(second, new UV(50, 50));  // unbounded on the other level
        });
        var vm = ViewModel(host);
        // Only the first level is selected, so the unbounded space on the second level is never
        // counted.
        vm.DeletionLevels.Single(r => r.LevelId == first.Id.Value).IsSelected = true;

        vm.DeletionMode = vm.DeletionModes.Single(m => m.Value == SpaceDeletionMode.Problem);
        Assert.Equal(1, vm.ToDeleteCount);
        await vm.DeleteCommand.ExecuteAsync(null);

        Assert.Equal("Удалено пространств: 1", vm.Status);
        Assert.Equal(new[] { "Кухня", "Холл" }, SpaceNames(host, first));
        Assert.Single(SpaceNames(host, second));

        // The level selection still applies, and "хол" matches "Холл" regardless of case.
        vm.DeletionMode = vm.DeletionModes.Single(m => m.Value == SpaceDeletionMode.ByCondition);
        vm.ConditionParameter = "Имя";
        vm.ConditionOperator = vm.Operators.Single(o => o.Value == ConditionOperator.StartsWith);
        vm.ConditionValue = "хол";
        await vm.DeleteCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "Кухня" }, SpaceNames(host, first));
    }

    [Fact]
    public void OldHandler_CreatesFromMappedLevels_ThenDeletesUnplacedThenAll()
    {
        var host = new Document();
        Level level = null;
        Change(host, () =>
        {
            level = Level.Create(host, 0);
            Level.Create(host, 12);
            TwoBays(host, level, 0);
            var kitchen = host.Create.NewRoom(level, new UV(5, 5));
            kitchen.Number = "1";
            kitchen.Name = "Кухня";
            var hall = host.Create.NewRoom(level, new UV(15, 5));
            hall.Number = "2";
            hall.Name = "Холл";
            host.Create.NewSpace(level, new UV(50, 50));   // outside every wall loop: unbounded
        });
        var vm = ViewModel(host);
        var handler = new SpaceManagerEventHandler();
        // The commands below run through this handler and report in task dialogs.
        vm.Initialize(host, new UIDocument(host), ExternalEvent.Create(handler), handler);

        // Only the level holding rooms gets a row; the empty level at 12 ft does not. The target
        // is the source level itself.
        var row = Assert.Single(vm.Levels);
        Assert.Equal((level, level.Id.Value), (row.SourceLevel, row.TargetLevel.Id));

        vm.CreateSpacesCommand.Execute(null);
        Assert.Equal("Создано пространств: 2", TaskDialog.Shown.Last().MainInstruction);
        // The unbounded space made beforehand appears as «Пространство».
        Assert.Equal(new[] { "Кухня", "Пространство", "Холл" }, SpaceNames(host, level));

        // Only that unbounded space is removed, and the two placed spaces stay.
        vm.DeleteUnplacedSpacesCommand.Execute(null);
        Assert.Equal(new[] { "Кухня", "Холл" }, SpaceNames(host, level));

        vm.DeleteAllSpacesCommand.Execute(null);
        Assert.Empty(SpaceNames(host, level));
        // The count covers only the two spaces left.
        Assert.Equal("Успешно удалено пространств: 2", TaskDialog.Shown.Last().MainInstruction);
    }

    /// <summary>
    /// Names of the spaces on one level, sorted so that comparisons ignore creation order.
    /// </summary>
    private static string[] SpaceNames(Document doc, Level level) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).Cast<Space>()
            .Where(s => s.LevelId == level.Id).Select(s => s.Name).OrderBy(n => n).ToArray();
}
