using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using LorroFen.Models.GALVODOR.AutoTag;
using LorroFen.Services.GALVODOR.AutoTag;
using LorroFen.ViewModels.GALVODOR.AutoTag;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorroFen.Tests.Marking;

public class AutoTagTests
{
    private static TagPlacementService Service() =>
        new(NullLogger<TagPlacementService>.Instance, new PipeGroupingService());

    private static FamilySymbol TagType(MarkingModel m, string family, string type, BuiltInCategory category, string label)
    {
        FamilySymbol symbol = null!;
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
        TagType(m, "Марка лотков", "Имя", BuiltInCategory.OST_CableTrayTags, null!);
        var pipe = m.Pipe(0, 0, 10, 0);
        var tagged = m.Pipe(0, 6, 10, 6, 80);
        var shortPipe = m.Pipe(20, 0, 20.5, 0, 100);
        var duct = m.RectDuct(0, -8, 10, -8, 400);
        m.Edit(() => duct.AddParameter("Comments", StorageType.String, string.Empty));
        CableTray tray = null!;
        m.Edit(() =>
        {
            IndependentTag.Create(m.Doc, pipeTag.Id, m.Plan.Id, new Reference(tagged), false, TagOrientation.Horizontal, new XYZ(5, 7, 0));
            tray = CableTray.Create(m.Doc, ElementType.Make<CableTrayType>(m.Doc, "Лоток").Id, new XYZ(0, 14, 1), new XYZ(10, 14, 1), m.Level.Id);
        });
        // The window's rows: pipes and ducts ticked, trays left out; each row offers its category's tag types.
        var vm = new AutoTagViewModel(m.Doc, m.Plan, new AutoTagConfig { MinLengthMm = 500 }, AutoTagSettingsStorage.Local, []);
        var rows = vm.Categories.ToDictionary(r => r.Key);
        Assert.Equal(["Марка лотков: Имя"], rows["OST_CableTray"].TagTypes);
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
        Assert.Equal([shortPipe.Id], tree[2].AllIds());
        Assert.Equal([tagged.Id], tree[3].AllIds());
    }
}
