/*
 * Tests the workset tools against a workshared document built by a helper, which creates named
 * worksets and places columns on chosen worksets. Each test works through the view model or
 * through the service resolved from TestHost, then checks both the model and what the window
 * shows. The view model test plans moves, undoes one and applies the rest. The service test
 * creates, renames, activates and deletes worksets. The last test saves a template under a
 * temporary config home and applies it through the rule engine.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.Worksets;
using LorroFen.Services.Common;
using LorroFen.ViewModels.BIM.Worksets;

namespace LorroFen.Tests.BIM;

public class WorksetsTests
{
    /// <summary>
    /// Each call resolves the service from the shared TestHost, so the tests run the registered
    /// implementation rather than one they build themselves.
    /// </summary>
    private static IWorksetsService NewService() => TestHost.Get<IWorksetsService>();

    /// <summary>A workshared model with the worksets named; columns placed on the worksets given.</summary>
    private static (Document Doc, Dictionary<string, Workset> Worksets, List<FamilyInstance> Columns) Model(
        string[] worksets, params string[] columnWorksets)
    {
        var doc = new Document();
        // Worksharing must be on before Workset.Create can add user worksets. The two names are
        // the worksets that enabling worksharing creates.
        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий набор 1");
        var byName = new Dictionary<string, Workset>();
        var columns = new List<FamilyInstance>();
        using var t = new Transaction(doc, "model");
        t.Start();
        foreach (var name in worksets) byName[name] = Workset.Create(doc, name);
        var table = doc.GetWorksetTable();
        // The active workset is saved here so it can be restored after the columns are placed,
        // because each new instance lands on whichever workset is active.
        var active = table.GetActiveWorksetId();
        var level = Level.Create(doc, 0);
        var symbol = FamilySymbol.Make(doc, "Колонна", "400", BuiltInCategory.OST_Columns);
        // The Revit API needs a family symbol activated before instances of it can be placed.
        symbol.Activate();
        foreach (var name in columnWorksets)
        {
            // Switching the active workset before each placement is how a column reaches the named
            // workset. With "КР", "КР", "00_Связи", columns[0] and columns[1] go on КР and
            // columns[2] on 00_Связи.
            table.SetActiveWorksetId(byName[name].Id);
            columns.Add(doc.Create.NewFamilyInstance(XYZ.Zero, symbol, level, StructuralType.NonStructural));
        }
        // Restoring the saved workset means each test starts with the default workset active.
        table.SetActiveWorksetId(active);
        t.Commit();
        return (doc, byName, columns);
    }

    [Fact]
    public async Task WorksetsWindow_PlansMoves_UndoesTheLast_AppliesThePlan_AndAuditsALinksWorkset()
    {
        // Columns 0 and 1 start on КР. Column 2 sits in the links workset "00_Связи", so the audit
        // must report exactly that element as model content in a links workset.
        var (doc, ws, columns) = Model(["00_Связи", "АР", "КР"], "КР", "КР", "00_Связи");
        var app = new UIApplication(doc);
        var vm = new WorksetsViewModel(app, doc, NewService(), RevitTaskQueue.Create("WorksetsQueue"), TestHost.Get<IWorksetTemplateStore>());
        int ar = ws["АР"].Id.IntegerValue;

        var stray = Assert.Single(vm.Findings, f => f.Code == AuditCode.ModelInLinksWorkset);
        Assert.Equal([columns[2].Id.Value], stray.ElementIds);

        vm.MoveToWorkset([columns[0].Id.Value], ar);
        // Selecting the links-workset node and moving its content plans column 2 as well. That
        // makes two planned moves, puts two items on the АР node, and clears the finding, so
        // findings reflect the plan and not only the model.
        vm.SelectedContent = vm.NodeFor(ws["00_Связи"].Id.IntegerValue);
        vm.MoveTarget = vm.MoveTargets.Single(w => w.Id == ar);
        vm.MoveSelectedCommand.Execute(null);
        Assert.Equal(2, vm.PlanCount);
        Assert.Equal(2, vm.NodeFor(ar)!.Count);
        Assert.DoesNotContain(vm.Findings, f => f.Code == AuditCode.ModelInLinksWorkset);

        // Undo drops only the last move, the one for column 2, so one move remains and the finding
        // comes back. Column 0 is still on КР because nothing has been applied yet.
        vm.UndoLastCommand.Execute(null);
        Assert.Equal(1, vm.PlanCount);
        Assert.Contains(vm.Findings, f => f.Code == AuditCode.ModelInLinksWorkset);
        Assert.Equal(ws["КР"].Id, columns[0].WorksetId);

        // Applying writes the remaining move: column 0 goes to АР, column 1 stays on КР, and
        // column 2 stays in the links workset. The plan is then cleared, and the Sets tab counts
        // one real element on АР.
        await vm.ApplyPlanCommand.ExecuteAsync(null);
        Assert.Equal(ws["АР"].Id, columns[0].WorksetId);
        Assert.Equal(ws["КР"].Id, columns[1].WorksetId);
        Assert.Equal(ws["00_Связи"].Id, columns[2].WorksetId);
        Assert.False(vm.HasPlan);
        Assert.Equal(1, vm.Sets.Rows.Single(r => r.Id == ar).Count);
    }

    [Fact]
    public void WorksetsWindow_ListsALinkInstance_AndAuditsItInAModelWorkset()
    {
        // One column goes on КР. The link instance below is created while КР is active, so it
        // lands in a model workset.
        var (doc, ws, _) = Model(["00_Связи", "КР"], "КР");
        RevitLinkInstance link;
        using (var t = new Transaction(doc, "link"))
        {
            t.Start();
            doc.GetWorksetTable().SetActiveWorksetId(ws["КР"].Id);
            link = RevitLinkInstance.Create(doc, ElementType.Make<RevitLinkType>(doc, "АР.rvt").Id);
            t.Commit();
        }
        var vm = new WorksetsViewModel(new UIApplication(doc), doc, NewService(), RevitTaskQueue.Create("WorksetsQueue"), TestHost.Get<IWorksetTemplateStore>());

        // The КР node counts both the column and the link instance.
        Assert.Equal(2, vm.NodeFor(ws["КР"].Id.IntegerValue)!.Count);
        var finding = Assert.Single(vm.Findings, f => f.Code == AuditCode.LinksInModelWorkset);
        Assert.Equal([link.Id.Value], finding.ElementIds);
        // For a link found in a model workset, the finding suggests moving it to the links
        // workset.
        Assert.Equal("00_Связи", finding.SuggestedTarget.Name);
    }

    [Fact]
    public async Task Worksets_AreCreatedRenamedActivatedAndDeleted_AndTheSetsTabFollows()
    {
        var (doc, ws, columns) = Model(["АР", "КР"], "КР");
        var app = new UIApplication(doc);
        var vm = new WorksetsViewModel(app, doc, NewService(), RevitTaskQueue.Create("WorksetsQueue"), TestHost.Get<IWorksetTemplateStore>());
        var service = vm.Service;

        // The name is trimmed, so " ОВ " is stored as "ОВ".
        var created = service.CreateWorkset(doc, " ОВ ");
        Assert.True(created.Success);
        Assert.Equal("ОВ", doc.GetWorksetTable().GetWorkset(new WorksetId(created.NewWorksetId)).Name);
        // "ар" is refused because it differs from the existing "АР" only in case.
        Assert.False(service.CreateWorkset(doc, "ар").Success);

        Assert.True(service.RenameWorkset(doc, ws["АР"].Id.IntegerValue, "АР_Корпус").Success);
        // Renaming to "кр" is refused for the same reason: it clashes with "КР" when case is
        // ignored.
        Assert.False(service.RenameWorkset(doc, ws["АР"].Id.IntegerValue, "кр").Success);

        await vm.ReloadAsync();
        Assert.Contains(vm.Sets.Rows, r => r.Name == "АР_Корпус");
        var newRow = vm.Sets.Rows.Single(r => r.Id == created.NewWorksetId);
        // newRow is taken before the refresh, so the IsActive assertion checks that the refresh
        // updates this same row object.
        service.SetActiveWorkset(doc, newRow.Id);
        await vm.RefreshWorksetsAsync();
        Assert.Equal(created.NewWorksetId, doc.GetWorksetTable().GetActiveWorksetId().IntegerValue);
        Assert.True(newRow.IsActive);

        // The active workset cannot go; the other one goes and its column moves to the target.
        var deleted = service.DeleteWorksets(doc, [ws["КР"].Id.IntegerValue, created.NewWorksetId], ws["АР"].Id.IntegerValue);
        // The active workset ОВ cannot be deleted, so only КР counts as changed. Details names the
        // refused workset in «» quotes.
        Assert.Equal(1, deleted.Changed);
        Assert.Contains("«ОВ»", deleted.Details);
        Assert.Equal(ws["АР"].Id, columns[0].WorksetId);

        await vm.ReloadAsync();
        Assert.DoesNotContain(vm.Sets.Rows, r => r.Name == "КР");
        // The Sets tab's count of 1 for the renamed workset is the column moved in from the
        // deleted КР.
        Assert.Equal(1, vm.Sets.Rows.Single(r => r.Name == "АР_Корпус").Count);
    }

    [Fact]
    public void UpdateWorksets_AppliesTheLastSavedTemplate_AndReportsMovedAndSkipped()
    {
        // Columns 0 and 1 start on АР and column 2 on КР. The next line marks column 1 as owned by
        // another user.
        var (doc, ws, columns) = Model(["АР", "КР"], "АР", "АР", "КР");
        doc.Owners[columns[1].Id.Value] = "Петров";
        // Pointing XDG_CONFIG_HOME at a fresh temporary folder keeps the store's record of the
        // last saved template inside this test.
        var folder = Directory.CreateTempSubdirectory("lorrofen-worksets-").FullName;
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            var path = Path.Combine(folder, "Шаблон.json");
            new WorksetTemplateStore().Save(path, new WorksetTemplate
            {
                Worksets =
                [
                    new WorksetTemplateEntry { Name = "КР", Rules = [new WorksetRule { Kind = WorksetContentKind.Model, Category = "Columns" }] },
                    new WorksetTemplateEntry { Name = "ОВ", Rules = [new WorksetRule { Category = "Walls" }] },
                ],
            });

            // As the command does, in a later session: the last template, its rules, one transaction.
            var store = new WorksetTemplateStore();
            // A new store instance reads back the path that Save recorded, so the last template
            // survives across instances.
            Assert.Equal(path, store.LastPath);
            var template = store.Load(store.LastPath);
            var service = NewService();
            var user = service.GetUserWorksets(doc);
            var snapshots = service.GetElements(doc, user);
            // The Columns rule sends all three columns to КР. Column 2 is already there, which
            // gives AlreadyInPlace = 1. The ОВ entry matches no element here, and ОВ is not a user
            // workset in this model. The name-to-id lookup ignores case.
            var plan = WorksetRuleEngine.Build(snapshots, id => snapshots.Single(s => s.Id == id).WorksetId, template,
                user.ToDictionary(w => w.Name, w => w.Id, StringComparer.CurrentCultureIgnoreCase), (_, _) => null);
            Assert.Equal(1, plan.AlreadyInPlace);
            // Each planned move becomes a move item whose source is the element's current workset
            // taken from the snapshots.
            var results = service.Apply(doc, plan.Moves
                .Select(m => new WorksetMoveItem(m.Key, "", snapshots.Single(s => s.Id == m.Key).WorksetId, m.Value)).ToList());

            // Column 0 moves to КР. Column 1 is skipped because another user owns it, and the
            // result carries the reason text, so it stays on АР.
            Assert.Equal(WorksetMoveResultKind.Moved, results.Single(r => r.ElementId == columns[0].Id.Value).Kind);
            var skipped = results.Single(r => r.ElementId == columns[1].Id.Value);
            Assert.Equal(WorksetMoveResultKind.Skipped, skipped.Kind);
            Assert.Equal("Занят другим пользователем", skipped.Details);
            Assert.Equal(ws["КР"].Id, columns[0].WorksetId);
            Assert.Equal(ws["АР"].Id, columns[1].WorksetId);
        }
        finally
        {
            // The finally block restores the variable and deletes the folder even when an
            // assertion fails.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(folder, true);
        }
    }
}
