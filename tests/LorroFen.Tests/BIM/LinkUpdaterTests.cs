using Autodesk.Revit.DB;
using LorroFen.Core.LinkUpdater;
using LorroFen.Core.RevitServer;
using LorroFen.Services.BIM.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;
using LorroFen.Stubs.RevitServer;
using LorroFen.ViewModels.BIM;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorroFen.Tests.BIM;

public class LinkUpdaterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("LorroFen.Links.").FullName;

    public LinkUpdaterTests()
    {
        // The window's settings (folders, "continue on errors") persist between runs; each test starts from none.
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "link_updater.json");
        if (File.Exists(settings)) File.Delete(settings);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string Model(string relative)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "rvt");
        return path;
    }

    /// <summary>A model linking the files, as "Link Revit" would (the link updater's own AddLink calls).</summary>
    private static Document HostWithLinks(params string[] files)
    {
        var doc = new Document();
        using var t = new Transaction(doc, "links");
        t.Start();
        foreach (var file in files)
        {
            var result = RevitLinkType.Create(doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(file), new RevitLinkOptions(false));
            RevitLinkInstance.Create(doc, result.ElementId, ImportPlacement.Origin);
        }
        t.Commit();
        return doc;
    }

    private static LinkUpdaterViewModel Window(Document doc, out LinkUpdaterService service)
    {
        service = new LinkUpdaterService(NullLogger<LinkUpdaterService>.Instance);
        var browser = new RevitServerBrowser(NullLogger<RevitServerBrowser>.Instance);
        browser.Configure("2025");
        return new LinkUpdaterViewModel(doc, service, browser, new LinkUpdaterSettingsService());
    }

    private static string SavedPath(Document doc, string linkName) =>
        ModelPathUtils.ConvertModelPathToUserVisiblePath(new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>()
            .Single(t => t.Name == linkName + ".rvt").GetExternalFileReference().GetPath());

    [Fact]
    public void FolderTab_MatchesLinksToFiles_ExactAndBySuffix_ReloadsFromTheNewFolder_AndStopsAtAMissingFile()
    {
        var doc = HostWithLinks(Model("old/АР.rvt"), Model("old/КР.rvt"), Model("old/ОВ.rvt"));
        var newAr = Model("new/АР.rvt");
        var newKr = Model("new/КР_изм2.rvt");
        var newOv = Model("new/ОВ.rvt");
        Model("new/АРХ.rvt");
        Model("new/АР.0001.rvt");
        var vm = Window(doc, out _);

        vm.FolderTab.ScanFolder(Path.Combine(_dir, "new"), false);

        var ar = vm.FolderTab.Links.Single(r => r.LinkName == "АР");
        Assert.Equal([(newAr, MatchKind.Exact)], ar.FoundOptions.Where(o => !o.IsShowAll).Select(o => (o.File.FullPath, o.Kind)));
        Assert.True(ar.FoundOptions.Last().IsShowAll);
        Assert.True(ar.IsSelected);
        var kr = vm.FolderTab.Links.Single(r => r.LinkName == "КР");
        var bySuffix = Assert.Single(kr.FoundOptions, o => !o.IsShowAll);
        Assert.Equal((newKr, MatchKind.Fuzzy), (bySuffix.File.FullPath, bySuffix.Kind));
        Assert.Null(kr.SelectedFound);
        Assert.False(kr.IsSelected);

        kr.SelectedFound = bySuffix;
        Assert.True(kr.IsSelected);
        vm.FolderTab.Links.Single(r => r.LinkName == "ОВ").SelectedFound = null;
        var ov = vm.FolderTab.Links.Single(r => r.LinkName == "ОВ");
        vm.FolderTab.ShowAllForRow(ov, null);
        Assert.Equal(4, ov.FoundOptions.Count);
        File.Delete(newKr);
        ov.SelectedFound = ov.FoundOptions.Single(o => o.File.FullPath == newOv);

        var results = vm.FolderTab.Apply();

        // АР reloads; КР's file is gone, so the run stops there and ОВ keeps its old file.
        Assert.Equal([true, false], results.Select(r => r.Success));
        Assert.Equal(newAr, SavedPath(doc, "АР"));
        Assert.Equal(Path.Combine(_dir, "old/КР.rvt"), SavedPath(doc, "КР"));
        Assert.Equal(Path.Combine(_dir, "old/ОВ.rvt"), SavedPath(doc, "ОВ"));
        Assert.Equal(LinkRowState.Success, vm.FolderTab.Links.Single(r => r.LinkName == "АР").RowState);
        Assert.Contains("Остановлено", vm.FolderTab.StatusText);

        vm.ContinueOnRevitErrors = true;
        vm.FolderTab.ScanFolder(Path.Combine(_dir, "new"), false);
        ov = vm.FolderTab.Links.Single(r => r.LinkName == "ОВ");
        Assert.True(ov.IsSelected);
        results = vm.FolderTab.Apply();
        Assert.All(results, r => Assert.True(r.Success));
        Assert.Equal(newOv, SavedPath(doc, "ОВ"));
    }

    [Fact]
    public void FolderTab_AddsAPendingLink_InItsWorkset_Pinned_ByTheSharedCoordinates()
    {
        var own = Model("Дом.rvt");
        var doc = HostWithLinks(Model("old/АР.rvt"));
        doc.PathName = own;
        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий набор 1");
        using (var t = new Transaction(doc, "site"))
        {
            t.Start();
            doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(100, 0, 0, 0));
            t.Commit();
        }
        var ov = Model("new/ОВ.rvt");
        Model("new/АР.rvt");
        var vm = Window(doc, out var service);

        var add = vm.FolderTab.CreateAddLinksViewModel([.. service.ScanFolder(_dir, true)]);
        Assert.True(add.Files.Single(f => f.FullPath == own).IsSelfModel);
        Assert.True(add.Files.Single(f => f.FullPath.EndsWith(Path.Combine("new", "АР.rvt"))).AlreadyLinked);
        var file = add.Files.Single(f => f.FullPath == ov);
        Assert.False(file.AlreadyLinked || file.IsSelfModel);

        vm.FolderTab.AddPending([new PendingLinkRequest(file.File, "Связи", true, LinkPlacement.Shared)]);
        Assert.True(vm.FolderTab.Links.Single(r => r.LinkName == "ОВ").IsPendingAdd);
        var result = Assert.Single(vm.FolderTab.Apply());

        Assert.True(result.Success, result.Status);
        var row = vm.FolderTab.Links.Single(r => r.LinkName == "ОВ");
        Assert.False(row.IsPendingAdd);
        Assert.Equal("Связи", row.SelectedWorkset);
        Assert.True(row.IsPinned);
        var instance = (RevitLinkInstance)doc.GetElement(row.Info.InstanceIds.Single());
        Assert.True(instance.GetTransform().Origin.IsAlmostEqualTo(new XYZ(-100, 0, 0)));
        Assert.Equal("ОВ", instance.GetLinkDocument().Title);
    }

    [Fact]
    public async Task ServerTab_ListsFoldersAndModels_OfTheRevitServer_AndMatchesItsModels()
    {
        Model("server/Проект/АР.rvt");
        Model("server/Проект/Архив/АР_2023.rvt");
        Directory.CreateDirectory(Path.Combine(_dir, "server", "Другое"));
        using var server = new RevitServerStub(Path.Combine(_dir, "server"), "2025");
        var vm = Window(HostWithLinks(Model("old/АР.rvt")), out _);
        var browser = new RevitServerBrowser(NullLogger<RevitServerBrowser>.Instance);
        browser.Configure("2025");

        var browse = new RevitServerBrowseViewModel(browser, server.Host, "");
        await browse.LoadAsync();
        Assert.Equal(["Другое", "Проект"], browse.Root.Children.Select(c => c.Name));
        var project = browse.Root.Children[1];
        await project.LoadAsync();
        Assert.Equal(["Архив"], project.Children.Select(c => c.Name));
        Assert.Equal(["АР.rvt"], project.Models);
        browse.SelectedNode = project.Children[0];
        Assert.Equal("Проект/Архив", browse.SelectedPath);

        vm.ServerTab.Host = server.Host;
        vm.ServerTab.Folder = " /Проект/ ";
        vm.ServerTab.ApplyManualPathCommand.Execute(null);
        Assert.Equal("Проект", vm.ServerTab.Folder);
        vm.ServerTab.IncludeSubfolders = true;
        await vm.ServerTab.ScanCommand.ExecuteAsync(null);

        var ar = vm.ServerTab.Links.Single();
        Assert.Equal([($"RSN://{server.Host}/Проект/АР.rvt", MatchKind.Exact), ($"RSN://{server.Host}/Проект/Архив/АР_2023.rvt", MatchKind.Fuzzy)],
            ar.FoundOptions.Select(o => (o.File.FullPath, o.Kind)));
        Assert.Same(ar.FoundOptions[0], ar.SelectedFound);

        vm.ServerTab.Folder = "Нет такой";
        await vm.ServerTab.ScanCommand.ExecuteAsync(null);
        Assert.Contains("не найдена (404)", vm.ServerTab.StatusText);
    }

    [Fact]
    public void RsPath_GivesTheCanonicalRestAndRsnForms()
    {
        Assert.Equal("Проект/АР", RsPath.Normalize(@" \Проект\\АР/ "));
        Assert.Equal("", RsPath.Normalize("/"));
        Assert.Equal("|", RsPath.ToRestSegment(""));
        Assert.Equal("Проект|Архив", RsPath.ToRestSegment("/Проект/Архив/"));
        Assert.Equal("RSN://srv:8080/Проект/АР.rvt", RsPath.ToRsn(" srv:8080 ", @"\Проект\АР.rvt"));
        Assert.Equal("RSN://srv/Проект", RsPath.GetDirectoryDisplay("RSN://srv/Проект/АР.rvt"));
        Assert.Equal("RSN://srv", RsPath.GetDirectoryDisplay("RSN://srv/АР.rvt"));
    }
}
