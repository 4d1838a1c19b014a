using Autodesk.Revit.DB;
using LorroFen.Services.BIM.Levels;
using LorroFen.ViewModels.BIM.Levels;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorroFen.Tests.BIM;

public sealed class LevelsTests : IDisposable
{
    private readonly string _config = Directory.CreateTempSubdirectory("lorrofen-levels-").FullName;
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    // The settings live under the user's application data: here, a folder of the test's own.
    public LevelsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Directory.Delete(_config, true);
    }

    private static LevelsService NewService() => new(NullLogger<LevelsService>.Instance);

    private static double Feet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    private static Level LevelAt(Document doc, double meters) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Single(l => Math.Abs(l.Elevation - Feet(meters)) < 1e-6);

    private static ViewSection Section(Document doc, double width)
    {
        var section = new ViewSection { ViewType = ViewType.Section, CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(width, 10, 1) } };
        return doc.AddElement(section);
    }

    [Fact]
    public void CreateTab_CreatesLevelsFromTypedRows_WithUniqueNamesWorksetStoreyAndPin_AndBlocksAnOccupiedElevation()
    {
        var doc = new Document();
        using (var t = new Transaction(doc, "model")) { t.Start(); Level.Create(doc, 0).Name = "Этаж 1"; t.Commit(); }
        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий набор 1");
        var settingsService = new LevelsSettingsService();
        var settings = settingsService.Load();
        settings.PinLevels = true;
        var tab = new CreateTab(doc, NewService(), settingsService, settings);
        tab.AddRowCommand.Execute(null);
        tab.AddRowCommand.Execute(null);
        var (first, second, third) = (tab.Rows[0], tab.Rows[1], tab.Rows[2]);
        Assert.Equal([3.0, 6.0, 9.0], tab.Rows.Select(r => r.ElevationMeters));
        first.SelectedWorkset = "Общие уровни и сетки";
        second.Name = "этаж 1";
        second.IsBuildingStory = false;
        third.ElevationText = "+0.000";
        tab.Revalidate();
        Assert.Equal(LevelRowState.Blocked, third.RowState);
        Assert.Contains("«Этаж 1»", third.BlockReason);

        var results = tab.RunWithoutWindow();

        Assert.Equal([LevelResultKind.Created, LevelResultKind.Created], results.Select(r => r.Kind));
        var level3 = LevelAt(doc, 3);
        var level6 = LevelAt(doc, 6);
        Assert.Equal(first.Name, level3.Name);
        Assert.Equal("этаж 1 (2)", level6.Name);
        Assert.Equal("этаж 1 (2)", second.Name);
        Assert.Equal("Общие уровни и сетки", doc.GetWorksetTable().GetWorkset(level3.WorksetId).Name);
        Assert.Equal(1, level3.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger());
        Assert.Equal(0, level6.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger());
        Assert.True(level3.Pinned && level6.Pinned);
        Assert.Equal(LevelRowState.Created, first.RowState);
        // After the run the skipped row points at the level that holds its elevation.
        Assert.Equal("Этаж 1", third.SelectedExisting.Name);
        Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount());
    }

    [Fact]
    public void CopyTab_MatchesLinkLevelsByElevation_CreatesTheMissing_StretchesAndRenamesTheExisting()
    {
        var linked = new Document();
        Level linkFloor2;
        using (var t = new Transaction(linked, "link"))
        {
            t.Start();
            Level.Create(linked, Feet(0)).Name = "Этаж 1";
            linkFloor2 = Level.Create(linked, Feet(3));
            linkFloor2.Name = "Этаж 2";
            Level.Create(linked, Feet(6)).Name = "Этаж 3";
            var section = Section(linked, 40);
            linkFloor2.SetCurveInView(DatumExtentType.Model, section,
                Line.CreateBound(new XYZ(-5, 2, linkFloor2.Elevation), new XYZ(25, 2, linkFloor2.Elevation)));
            t.Commit();
        }
        var doc = new Document();
        Level floor1, oldName;
        ViewSection hostSection;
        using (var t = new Transaction(doc, "host"))
        {
            t.Start();
            floor1 = Level.Create(doc, Feet(0));
            floor1.Name = "Этаж 1";
            oldName = Level.Create(doc, Feet(3));
            oldName.Name = "Старое имя";
            hostSection = Section(doc, 20);
            RevitLinkInstance.Make(doc, linked, "АР.rvt", Transform.CreateTranslation(new XYZ(10, 0, 0)));
            t.Commit();
        }

        var settingsService = new LevelsSettingsService();
        var tab = new CopyTab(doc, NewService(), settingsService, settingsService.Load());
        Assert.Equal("АР", tab.SelectedLink.DocumentTitle);
        Assert.Equal(["Этаж 1", "Этаж 2", "Этаж 3"], tab.Rows.Select(r => r.SourceName));
        Assert.Equal(floor1.Id, tab.Rows[0].SelectedExisting.LevelId);
        Assert.Equal(oldName.Id, tab.Rows[1].SelectedExisting.LevelId);
        Assert.False(tab.Rows[2].UsesExistingLevel);
        Assert.True(tab.Rows[1].NameMismatch);
        Assert.False(tab.Rows[0].NameMismatch);
        Assert.True(new XYZ(5, 2, Feet(3)).IsAlmostEqualTo(tab.Rows[1].ExtentStart));

        var created = tab.RunWithoutWindow();
        Assert.Equal([LevelResultKind.Skipped, LevelResultKind.Skipped, LevelResultKind.Created], created.Select(r => r.Kind));
        Assert.Equal("Этаж 3", LevelAt(doc, 6).Name);

        var service = NewService();
        var stretched = service.StretchExisting(doc, tab.Rows.Where(r => r.UsesExistingLevel && r.HasExtent)
            .Select(r => new LevelStretchChange { LevelId = r.SelectedExisting.LevelId, Name = r.SelectedExisting.Name, Start = r.ExtentStart!, End = r.ExtentEnd! }).ToList());
        Assert.All(stretched, r => Assert.Equal(LevelResultKind.Updated, r.Kind));
        var line = oldName.GetCurvesInView(DatumExtentType.Model, hostSection).Single();
        Assert.True(new XYZ(5, 2, Feet(3)).IsAlmostEqualTo(line.GetEndPoint(0)));
        Assert.True(new XYZ(35, 2, Feet(3)).IsAlmostEqualTo(line.GetEndPoint(1)));

        var renamed = service.RenameLevels(doc, tab.Rows.Where(r => r.NameMismatch)
            .Select(r => new LevelApplyChange { ExistingLevelId = r.SelectedExisting.LevelId, Name = r.SourceName }).ToList());
        Assert.Equal(LevelResultKind.Updated, Assert.Single(renamed).Kind);
        Assert.Equal("Этаж 2", oldName.Name);
        Assert.Equal(LevelResultKind.Error,
            Assert.Single(service.RenameLevels(doc, [new LevelApplyChange { ExistingLevelId = floor1.Id, Name = "этаж 3" }])).Kind);
    }

    // The tabs' Run command takes the window (a WPF type the tests cannot load), so these run its
    // steps without it.
    private sealed class CreateTab(Document doc, ILevelsService service, ILevelsSettingsService settingsService, LevelsSettings settings)
        : LevelsCreateTabViewModel(doc, service, settingsService, settings)
    {
        public List<LevelOperationResult> RunWithoutWindow()
        {
            Revalidate();
            var (rows, changes) = BuildChanges();
            var results = Service.Apply(Doc, changes);
            ApplyResults(rows, results);
            ReloadModelState();
            RestoreSelections();
            Revalidate();
            return results;
        }
    }

    private sealed class CopyTab(Document doc, ILevelsService service, ILevelsSettingsService settingsService, LevelsSettings settings)
        : LevelsCopyTabViewModel(doc, service, settingsService, settings)
    {
        public List<LevelOperationResult> RunWithoutWindow()
        {
            Revalidate();
            var (rows, changes) = BuildChanges();
            var results = Service.Apply(Doc, changes);
            ApplyResults(rows, results);
            ReloadModelState();
            RestoreSelections();
            Revalidate();
            return results;
        }
    }
}
