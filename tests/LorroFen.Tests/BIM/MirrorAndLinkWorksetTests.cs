using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LorroFen.Services;
using LorroFen.ViewModels.BIM;

namespace LorroFen.Tests.BIM;

public class MirrorAndLinkWorksetTests
{
    [Fact]
    public async Task MirrorFinder_ListsTheMirroredInstances_OfTheModelOrOfTheActiveView()
    {
        var doc = new Document();
        FamilyInstance mirroredHere, mirroredElsewhere;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            var level1 = Level.Create(doc, 0);
            var level2 = Level.Create(doc, 10);
            var symbol = FamilySymbol.Make(doc, "Дверь", "900", BuiltInCategory.OST_Columns);
            symbol.Activate();
            FamilyInstance Place(Level level) => doc.Create.NewFamilyInstance(XYZ.Zero, symbol, level, StructuralType.NonStructural);
            Place(level1);
            mirroredHere = Place(level1);
            mirroredHere.Mirrored = true;
            mirroredElsewhere = Place(level2);
            mirroredElsewhere.Mirrored = true;
            doc.ActiveView = ViewPlan.Create(doc, ViewFamilyType.Make(doc, "План", ViewFamily.FloorPlan).Id, level1.Id);
            t.Commit();
        }
        var app = new UIApplication(doc);
        var vm = new MirrorFinderViewModel(app, new MirrorFinderService());

        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal([mirroredHere.Id, mirroredElsewhere.Id], vm.Items.Select(i => i.Id));

        vm.ActiveViewOnly = true;
        await vm.SearchCommand.ExecuteAsync(null);
        var row = Assert.Single(vm.Items);
        Assert.Equal(mirroredHere.Id, row.Id);

        await vm.ShowCommand.ExecuteAsync(row);
        Assert.Equal([mirroredHere.Id], app.ActiveUIDocument.Selection.GetElementIds());
        Assert.Equal([mirroredHere.Id], app.ActiveUIDocument.Shown);
    }

    [Fact]
    public void LinkWorksetEditor_AppliesWorksetsAndPins_AndSkipsWhatTheHostRefuses()
    {
        var doc = new Document();
        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий набор 1");
        RevitLinkInstance mine, taken;
        Workset links;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            links = Workset.Create(doc, "Связи");
            var type = ElementType.Make<RevitLinkType>(doc, "АР.rvt");
            mine = RevitLinkInstance.Create(doc, type.Id);
            taken = RevitLinkInstance.Create(doc, type.Id);
            t.Commit();
        }
        doc.Owners[taken.Id.Value] = "Петров";
        var vm = new LinkWorksetEditorViewModel(doc, new LinkWorksetService());
        var linksItem = vm.Worksets.Single(w => w.Name == "Связи");

        Assert.False(vm.HasPendingChanges);
        var first = vm.Links.Single(r => r.InstanceId == mine.Id);
        var second = vm.Links.Single(r => r.InstanceId == taken.Id);
        first.SelectedInstanceWorkset = linksItem;
        first.SelectedTypeWorkset = linksItem;
        first.IsPinned = true;
        second.SelectedInstanceWorkset = linksItem;
        Assert.Equal(2, vm.ChangedCount);

        Assert.True(vm.ApplyChanges());

        Assert.Equal(links.Id, mine.WorksetId);
        Assert.True(mine.Pinned);
        Assert.Equal(links.Id, doc.GetElement(mine.GetTypeId()).WorksetId);
        Assert.NotEqual(links.Id, taken.WorksetId);
        Assert.Contains("Петров", vm.StatusText);
        Assert.False(vm.HasPendingChanges);
    }
}
