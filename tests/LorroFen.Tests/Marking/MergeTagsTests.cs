/*
 * Exercises TagMergeService, which folds several independent tags into a base tag, and the
 * merge-mode setting kept by AutoTagConfigService. Each merge test builds a MarkingModel, creates
 * a tag type and tags pipes or ducts in its plan. It then calls Merge inside an Edit transaction
 * and reads the report and the state of the tags. A tag whose text matches the base is removed and
 * its element is added to the base's references. A tag with different text is reported and kept.
 * When the base has no leader, the other tag is instead given the base type, moved onto the base
 * head and given a free leader.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using LorroFen.Models.GALVODOR.AutoTag;
using LorroFen.Services.GALVODOR.AutoTag;

namespace LorroFen.Tests.Marking;

public class MergeTagsTests
{
    /// <summary>
    /// Each tag is created in its own transaction, horizontal, with its head at the given point.
    /// </summary>
    private static IndependentTag Tag(MarkingModel m, FamilySymbol type, Element e, bool leader, XYZ head)
    {
        IndependentTag tag = null!;
        m.Edit(() => tag = IndependentTag.Create(m.Doc, type.Id, m.Plan.Id, new Reference(e), leader, TagOrientation.Horizontal, head));
        return tag;
    }

    [Fact]
    public void Merge_JoinsTagsWithTheSameText_AndLeavesOthers()
    {
        var m = new MarkingModel();
        FamilySymbol type = null!;
        m.Edit(() => type = FamilySymbol.Make(m.Doc, "Марка труб", "Тип", BuiltInCategory.INVALID));
        // The two pipes are identical, so their tags read the same; the duct tag is expected to
        // read differently.
        var p1 = m.Pipe(0, 0, 10, 0);
        var p2 = m.Pipe(0, 3, 10, 3);
        var duct = m.RectDuct(0, 6, 10, 6, 300);
        var baseTag = Tag(m, type, p1, leader: true, new XYZ(5, -2, 0));
        var same = Tag(m, type, p2, leader: true, new XYZ(5, 5, 0));
        var other = Tag(m, type, duct, leader: false, new XYZ(5, 8, 0));
        var service = TestHost.Get<TagMergeService>();

        TagMergeReport report = null!;
        // The base tag is also in the list, yet it is counted neither as merged nor as different.
        m.Edit(() => report = service.Merge(m.Doc, m.Plan, baseTag, [baseTag, same, other]));

        // One tag merged, and it was merged by adding a reference to the base.
        Assert.Equal((1, 1), (report.Merged, report.MultiReference));
        Assert.Equal([other.Id], report.DifferentText);
        Assert.Empty(report.Failed);
        Assert.False(same.IsValidObject);
        // The base now tags both pipes, in the order p1 then p2.
        Assert.Equal([p1.Id, p2.Id], baseTag.GetTaggedReferences().Select(r => r.ElementId));
        Assert.True(other.IsValidObject);
    }

    [Fact]
    public void MultipleMerge_JoinsThePickedTags_AndEscEndsTheLoop()
    {
        var m = new MarkingModel();
        FamilySymbol type = null!;
        m.Edit(() => type = FamilySymbol.Make(m.Doc, "Марка труб", "Тип", BuiltInCategory.INVALID));
        var pipes = new[] { m.Pipe(0, 0, 10, 0), m.Pipe(0, 3, 10, 3), m.Pipe(0, 6, 10, 6) };
        var ui = new UIDocument(m.Doc);
        // Three tags, on pipes at y = 0, 3 and 6 with heads at y = 1, 4 and 7, are queued as the
        // picks. PickObject takes the first, and PickObjects takes the remaining two.
        for (var i = 0; i < 3; i++) ui.Selection.References.Enqueue(new Reference(Tag(m, type, pipes[i], leader: true, new XYZ(5, 3 * i + 1, 0))));
        var service = TestHost.Get<TagMergeService>();

        // The command's «несколько» loop: the base tag, then the picked tags merged, until Esc.
        var baseTag = (IndependentTag)m.Doc.GetElement(ui.Selection.PickObject(ObjectType.Element, "base"));
        // OfType drops any picked element that is not a tag.
        List<IndependentTag> Pick() => ui.Selection.PickObjects(ObjectType.Element, null, "others").Select(r => m.Doc.GetElement(r)).OfType<IndependentTag>().ToList();
        var others = Pick();
        m.Edit(() => service.Merge(m.Doc, m.Plan, baseTag, others));

        Assert.Equal(pipes.Select(p => p.Id), baseTag.GetTaggedReferences().Select(r => r.ElementId));
        // With the queue used up, the next PickObjects throws OperationCanceledException, the Esc
        // that ends the loop.
        Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(Pick);
    }

    [Fact]
    public void Merge_OverlaysOnTheBaseHead_WhenTheBaseTagHasNoLeader()
    {
        var m = new MarkingModel();
        FamilySymbol type = null!, otherType = null!;
        m.Edit(() =>
        {
            type = FamilySymbol.Make(m.Doc, "Марка труб", "Тип", BuiltInCategory.INVALID);
            otherType = FamilySymbol.Make(m.Doc, "Марка труб", "Крупная", BuiltInCategory.INVALID);
        });
        // Neither tag has a leader, and the two tags use different types.
        var baseTag = Tag(m, type, m.Pipe(0, 0, 10, 0), leader: false, new XYZ(5, 1, 0));
        var tag = Tag(m, otherType, m.Pipe(0, 4, 10, 4), leader: false, new XYZ(5, 5, 0));
        var service = TestHost.Get<TagMergeService>();

        TagMergeReport report = null!;
        m.Edit(() => report = service.Merge(m.Doc, m.Plan, baseTag, [tag]));

        // Merged, but not by adding a reference.
        Assert.Equal((1, 0), (report.Merged, report.MultiReference));
        Assert.Equal(type.Id, tag.GetTypeId());
        Assert.Equal(baseTag.TagHeadPosition, tag.TagHeadPosition);
        Assert.True(tag.HasLeader);
        Assert.Equal(LeaderEndCondition.Free, tag.LeaderEndCondition);
    }

    [Fact]
    public void MergeMode_IsKeptPerComputer_OverTheProjectCopy()
    {
        // A unique temporary folder serves as the config home, so the test reads and writes no
        // real user settings.
        var home = Path.Combine(Path.GetTempPath(), "lorrofen-marking-" + Guid.NewGuid().ToString("N"));
        // The folder must exist: Environment.GetFolderPath gives an empty path for a missing one.
        Directory.CreateDirectory(home);
        // The old value is restored in finally, even when an assert fails.
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            var m = new MarkingModel();
            var service = new AutoTagConfigService();
            // A fresh config home gives the default, with the mode off.
            Assert.False(service.LoadConfig().MergeMultiple);

            // A project config saved while the mode was off does not carry the mode, and turning
            // the mode on later on this computer wins over the project's copy.
            service.Save(m.Doc, new AutoTagConfig { MergeMultiple = true }, AutoTagSettingsStorage.Project);
            // The project copy was saved with the mode on, yet loading it gives off.
            Assert.False(service.Load(m.Doc).MergeMultiple);
            var local = service.LoadConfig();
            local.MergeMultiple = true;
            service.SaveConfig(local);

            // A new service instance reads the saved state rather than anything held in the first
            // one.
            Assert.True(new AutoTagConfigService().Load(m.Doc).MergeMultiple);
            // Turning the mode on locally does not move the storage away from the project.
            Assert.Equal(AutoTagSettingsStorage.Project, service.StorageOf(m.Doc));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }
    }
}
