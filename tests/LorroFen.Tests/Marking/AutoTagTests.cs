/*
 * Checks automatic tagging. It covers the view model's category rows and the config they build,
 * PlaceTags with its per-element statuses and report tree, the pipe grouping that picks which
 * elements of a connected run get a tag, and reading the label profile of a tag family. TagType
 * makes a tag type with a given label parameter, and TagsOf lists tags in the plan that point at
 * an element. Each test builds its own MarkingModel scene.
 */
using LorroFen.Core.AutoTag;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using LorroFen.Models.GALVODOR.AutoTag;
using LorroFen.Services.GALVODOR.AutoTag;
using LorroFen.ViewModels.GALVODOR.AutoTag;

namespace LorroFen.Tests.Marking;

public class AutoTagTests
{
    private static ITagPlacementService Service() => TestHost.Get<ITagPlacementService>();

    private static FamilySymbol TagType(MarkingModel m, string family, string type, BuiltInCategory category, string label)
    {
        FamilySymbol symbol = null!;
        // The symbol is made inside an edit; its Label is set afterwards.
        m.Edit(() => symbol = FamilySymbol.Make(m.Doc, family, type, category));
        symbol.Label = label;
        return symbol;
    }

    private static List<IndependentTag> TagsOf(MarkingModel m, Element e) =>
        new FilteredElementCollector(m.Doc, m.Plan.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(t => t.GetTaggedLocalElementIds().Contains(e.Id)).ToList();

    [Fact]
    public void PlaceTags_TagsTheChosenCategories_AndReportsPlacedSkippedAndAlreadyTagged()
    {
        var m = new MarkingModel();
        var pipeTag = TagType(m, "Марка труб", "Диаметр", BuiltInCategory.OST_PipeTags, "Diameter");
        var ductTag = TagType(m, "Марка воздуховодов", "Комментарий", BuiltInCategory.OST_DuctTags, "Comments");
        // The tray tag type has no label, yet its row still lists it.
        TagType(m, "Марка лотков", "Имя", BuiltInCategory.OST_CableTrayTags, null!);
        var pipe = m.Pipe(0, 0, 10, 0);
        var tagged = m.Pipe(0, 6, 10, 6, 80);
        // This pipe is 0.5 ft long, about 152 mm, which is below the 500 mm MinLengthMm, so it is
        // Skipped.
        var shortPipe = m.Pipe(20, 0, 20.5, 0, 100);
        var duct = m.RectDuct(0, -8, 10, -8, 400);
        // The duct's Comments value is empty, so its tag is placed but shows nothing and the duct
        // is listed in EmptyTags.
        m.Edit(() => duct.AddParameter("Comments", StorageType.String, string.Empty));
        CableTray tray = null!;
        m.Edit(() =>
        {
            // This existing tag makes the second pipe AlreadyTagged, and it still has only one tag
            // afterwards.
            IndependentTag.Create(m.Doc, pipeTag.Id, m.Plan.Id, new Reference(tagged), false, TagOrientation.Horizontal, new XYZ(5, 7, 0));
            // The tray's row stays disabled, so it gets neither a tag nor a result.
            tray = CableTray.Create(m.Doc, ElementType.Make<CableTrayType>(m.Doc, "Лоток").Id, new XYZ(0, 14, 1), new XYZ(10, 14, 1), m.Level.Id);
        });
        // The window's rows: pipes and ducts ticked, trays left out; each row offers its category's tag types.
        var vm = new AutoTagViewModel(m.Doc, m.Plan, new AutoTagConfig { MinLengthMm = 500 }, AutoTagSettingsStorage.Local, []);
        var rows = vm.Categories.ToDictionary(r => r.Key);
        Assert.Equal(["Марка лотков: Имя"], rows["OST_CableTray"].TagTypes);
        // CanPlace stays false until at least one row is enabled.
        Assert.False(vm.CanPlace);
        rows["OST_PipeCurves"].Enabled = true;
        rows["OST_DuctCurves"].Enabled = true;
        Assert.True(vm.CanPlace);
        var config = vm.ToConfig();

        AutoTagReport report = Service().PlaceTags(m.Doc, m.Plan, config);

        Assert.Single(TagsOf(m, pipe));
        Assert.Single(TagsOf(m, duct));
        Assert.Single(TagsOf(m, tagged));
        Assert.Empty(TagsOf(m, shortPipe));
        Assert.Empty(TagsOf(m, tray));
        var status = report.Results.ToDictionary(r => r.ElementId, r => r.Status);
        Assert.Equal(AutoTagStatus.Success, status[pipe.Id]);
        Assert.Equal(AutoTagStatus.AlreadyTagged, status[tagged.Id]);
        Assert.Equal(AutoTagStatus.Skipped, status[shortPipe.Id]);
        Assert.False(status.ContainsKey(tray.Id));
        Assert.Equal([duct.Id], report.EmptyTags);
        Assert.Equal(0, report.Misplaced);

        var tree = new AutoTagReportViewModel(null!, report).TreeData;
        Assert.Equal(["Поставлено", "Пустые марки (у элемента нет значения параметра)", "Пропущено", "Уже промаркировано"],
            tree.Select(n => n.Name));
        // The third node holds the skipped pipe and the fourth holds the already tagged one.
        Assert.Equal([shortPipe.Id], tree[2].AllIds());
        Assert.Equal([tagged.Id], tree[3].AllIds());
    }

    [Fact]
    public void Grouping_TagsOneElementPerRun_JoinedThroughFittings_AndEachStepInBranchMode()
    {
        var m = new MarkingModel();
        var a = m.Pipe(0, 0, 4, 0);
        var b = m.Pipe(4, 0, 12, 0);
        var c = m.Pipe(12, 0, 16, 0);
        var d = m.Pipe(16, 0, 26, 0, 80);
        // e is linked to d only through the elbow made below.
        var e = m.Pipe(26.5, 0.5, 26.5, 6.5, 80);
        m.Edit(() =>
        {
            a.ConnectorManager.Lookup(1).ConnectTo(b.ConnectorManager.Lookup(0));
            b.ConnectorManager.Lookup(1).ConnectTo(c.ConnectorManager.Lookup(0));
            c.ConnectorManager.Lookup(1).ConnectTo(d.ConnectorManager.Lookup(0));
            var symbol = FamilySymbol.Make(m.Doc, "Отвод", "90°", BuiltInCategory.OST_PipeFitting);
            symbol.Connectors.Add((new XYZ(-0.5, 0, 0), new XYZ(-1, 0, 0), Domain.DomainPiping, ConnectorProfileType.Round, 0.13));
            symbol.Connectors.Add((new XYZ(0, 0.5, 0), new XYZ(0, 1, 0), Domain.DomainPiping, ConnectorProfileType.Round, 0.13));
            symbol.Activate();
            var elbow = m.Doc.Create.NewFamilyInstance(new XYZ(26.5, 0, 1), symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            elbow.MEPModel.ConnectorManager.Lookup(0).ConnectTo(d.ConnectorManager.Lookup(1));
            elbow.MEPModel.ConnectorManager.Lookup(1).ConnectTo(e.ConnectorManager.Lookup(0));
        });
        var grouping = TestHost.Get<IPipeGroupingService>();
        var pipes = new List<Element> { a, b, c, d, e };
        var network = TagSceneCollector.Network(m.Doc, m.Plan);

        // Ø50 a-b-c is one run (longest b); Ø80 d and e join through the elbow (longest d).
        Assert.Equal([b.Id, d.Id], grouping.GetElementsToTag(m.Doc, pipes, 1000 / 304.8, network: network).OrderBy(i => i.Value));
        Assert.Equal([1, 1], grouping.LastBoundaries.Values);
        // Steps of at most 5 ft: the 16 ft run gets four steps of 4 ft, one element each at most; d+e (16 ft) too.
        Assert.Equal([a.Id, b.Id, c.Id, d.Id, e.Id],
            grouping.GetElementsToTag(m.Doc, pipes, 1000 / 304.8, branchMode: true, spacingFeet: 5, network: network).OrderBy(i => i.Value));
        // 25 with spacing 10 takes three steps, not two longer than the spacing.
        Assert.Equal([0, 2, 3], BranchPicker.Pick([5, 5, 5, 5, 5], 0, 10));
    }

    [Fact]
    public void ReadTagProfiles_MeasuresTheVisibleLabelsOfTheTagFamily()
    {
        var m = new MarkingModel();
        var type = TagType(m, "Марка труб", "Диаметр", BuiltInCategory.OST_PipeTags, "Diameter");
        var famDoc = type.Family.MakeFamilyDocument();
        using (var t = new Transaction(famDoc, "label"))
        {
            t.Start();
            var view = new FilteredElementCollector(famDoc).OfClass(typeof(ViewPlan)).Cast<View>().First();
            var textType = ElementType.Make<TextNoteType>(famDoc, "2.5 мм");
            // The visible label sits 2 mm above the origin.
            TextNote.Create(famDoc, view.Id, new XYZ(0, 2 / 304.8, 0), "Ø50", textType.Id);
            // The note at 20 mm is hidden and leaves no mark on MaxY or Labels.
            var hidden = TextNote.Create(famDoc, view.Id, new XYZ(0, 20 / 304.8, 0), "скрыто", textType.Id);
            hidden.AddParameter("Visible", StorageType.Integer, 0, false, BuiltInParameter.IS_VISIBLE_PARAM);
            t.Commit();
        }
        var config = new AutoTagConfig
        {
            Categories = { new AutoTagCategoryRule { Category = "OST_PipeCurves", Enabled = true, TagTypes = ["Марка труб: Диаметр"] } },
        };

        var profiles = Service().ReadTagProfiles(m.Doc, config);

        var profile = profiles[type.Id];
        Assert.Equal(-0.5, profile.MinY, 6);
        Assert.Equal(2.0, profile.MaxY, 6);
        Assert.Single(profile.Labels);
        // After reading, the family document is left with no edit open.
        Assert.False(famDoc.IsModifiable);
    }
}
