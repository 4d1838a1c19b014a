/*
 * Each test builds a small model in a fresh document, opens the audit view model the way Open
 * does, runs it, and checks the rows of each AuditKind. It then applies fixes through FixAll or
 * FixAsync and reads the rows again. The assertions made right after a fix show that the rows
 * already reflect the fixed model. The temporary folder, the standards folder override and three
 * element types made in the constructor are this instance's state, and Dispose undoes the override
 * and the folder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Core.ModelAudit;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.ModelAudit;
using LorroFen.Services.BIM.Standards;
using LorroFen.Services.BIM.Worksets;
using LorroFen.ViewModels.BIM.ModelAudit;

namespace LorroFen.Tests.Plus;

/// <summary>The model audit as the command builds it: settings from the model, the view model over the
/// built-in checks and the customer standards, fixes through its Revit queue.</summary>
public class ModelAuditTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrofen-audit").FullName;
    private readonly Document _doc = new();
    /// <summary>
    /// These are the piping system, pipe type and insulation type ids made once in the constructor;
    /// Pipe and PipeInsulation.Create use them.
    /// </summary>
    private readonly ElementId _system, _steel, _insulation;

    public ModelAuditTests()
    {
        // StandardStore reads and saves standards under this test's folder until Dispose resets
        // the override to empty.
        StandardStore.FolderOverride = Path.Combine(_dir, "Standards");
        using var tx = new Transaction(_doc, "model");
        tx.Start();
        _system = ElementType.Make<PipingSystemType>(_doc, "Т1").Id;
        _steel = ElementType.Make<PipeType>(_doc, "Сталь").Id;
        _insulation = ElementType.Make<PipeInsulationType>(_doc, "K-Flex").Id;
        tx.Commit();
    }

    public void Dispose()
    {
        StandardStore.FolderOverride = "";
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Takes metres and returns Revit feet; for example 3.2 m becomes 3.2 / 0.3048 ≈ 10.5 ft.
    /// </summary>
    private static XYZ P(double x, double y, double z) => new(x / 0.3048, y / 0.3048, z / 0.3048);

    /// <summary>
    /// Revit needs an open transaction for model changes, so every model edit in these tests goes
    /// through one committed transaction.
    /// </summary>
    private void Change(Action change)
    {
        using var tx = new Transaction(_doc, "test");
        tx.Start();
        change();
        tx.Commit();
    }

    /// <summary>
    /// A null level gives InvalidElementId; the first test uses this to get a NoLevel row.
    /// </summary>
    private Pipe Pipe(Level level, XYZ a, XYZ b) => Autodesk.Revit.DB.Plumbing.Pipe.Create(_doc, _system, _steel, level?.Id ?? ElementId.InvalidElementId, a, b);

    private Level Level(string name, double m)
    {
        // The elevation is given in metres and stored in feet, like P.
        var level = Autodesk.Revit.DB.Level.Create(_doc, m / 0.3048);
        level.Name = name;
        return level;
    }

    /// <summary>A shared parameter file (ФОП) in the host's format.</summary>
    private void Fop(params (string Name, Guid Guid)[] parameters)
    {
        // Every call overwrites the same file and points the application's shared parameter file
        // at it; a second call with a new GUID makes the model's bound parameter differ from the
        // file.
        var path = Path.Combine(_dir, "fop.txt");
        // The file is tab-separated; each PARAM row is a TEXT parameter in group 1, visible and
        // user-modifiable.
        File.WriteAllLines(path, new[] { "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME", "GROUP\t1\tОбщие",
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE" }
            .Concat(parameters.Select(p => $"PARAM\t{p.Guid}\t{p.Name}\tTEXT\t\t1\t1\t\t1")));
        _doc.Application.SharedParametersFilename = path;
    }

    /// <summary>As ModelAuditCommand builds it.</summary>
    private ModelAuditViewModel Open()
    {
        _ = new UIApplication(_doc);
        var profile = ModelAuditSettingsStore.Load(_doc);
        // Each standard linked in the model's settings is read with the copies stored in the
        // profile.
        var standards = profile.Settings.Standards.Select(link => StandardStore.Read(link, profile.StandardCopies)).ToList();
        return new ModelAuditViewModel(_doc, profile, standards, ModelAuditService.Levels(_doc), ModelAuditService.InstanceTextParameters(_doc), 0,
            TestHost.Get<IWorksetTemplateStore>());
    }

    /// <summary>
    /// The Where is lazy and reads vm.Rows when enumerated, so each call sees the rows as they are
    /// at that moment.
    /// </summary>
    private static IEnumerable<AuditRow> Of(ModelAuditViewModel vm, AuditKind kind) => vm.Rows.Where(r => r.Issue.Kind == kind);

    private static async Task FixAll(ModelAuditViewModel vm)
    {
        // Every row is checked first, so FixCheckedAsync acts on all of them.
        foreach (var row in vm.Rows) row.IsChecked = true;
        await vm.FixCheckedAsync();
    }

    [Fact]
    public async Task LevelsFloorsAndRisers_AreFound_AndTheFloorParameterIsAddedAndWritten()
    {
        Pipe wrong = null, ok = null, riser = null, loose = null;
        Change(() =>
        {
            // Level 1 is at 0 m and level 2 at 3 m; the pipes below are placed against these
            // heights.
            var first = Level("1 этаж", 0);
            Level("2 этаж", 3);
            // This pipe is assigned to level 1 but sits at 3.2 m, above level 2's 3 m, so the
            // audit reports LevelMismatch and proposes "2 этаж".
            wrong = Pipe(first, P(0, 0, 3.2), P(5, 0, 3.2));
            // This pipe at 1 m sits between the two levels and matches its own level.
            ok = Pipe(first, P(0, 2, 1), P(5, 2, 1));
            // The riser runs from 0.5 m to 5.5 m, past the 3 m level; its Riser row's Col1 is
            // expected to be "2".
            riser = Pipe(first, P(8, 0, 0.5), P(8, 0, 5.5));
            loose = Pipe(null, P(0, 4, 1), P(5, 4, 1));
        });
        var guid = Guid.NewGuid();
        // The floor parameter exists in the shared parameter file but is not yet in the model, so
        // the audit proposes AddSharedParameter.
        Fop(("Этаж", guid));
        var vm = Open();

        await vm.RunAsync();
        Assert.Equal([wrong.Id.Value], Of(vm, AuditKind.LevelMismatch).Select(r => r.Issue.ElementId));
        Assert.Equal("2 этаж", Of(vm, AuditKind.LevelMismatch).Single().Col2);
        Assert.Equal([riser.Id.Value], Of(vm, AuditKind.Riser).Select(r => r.Issue.ElementId));
        Assert.Equal("2", Of(vm, AuditKind.Riser).Single().Col1);
        Assert.Equal([loose.Id.Value], Of(vm, AuditKind.NoLevel).Select(r => r.Issue.ElementId));
        var binding = Assert.Single(Of(vm, AuditKind.ParameterBinding));
        Assert.Equal(AuditFix.AddSharedParameter, binding.Issue.Fix);
        // No FloorMismatch rows appear yet because the model has no floor parameter to compare.
        Assert.Empty(Of(vm, AuditKind.FloorMismatch));

        await FixAll(vm);
        Assert.Equal("2 этаж", ((Level)_doc.GetElement(wrong.LevelId)).Name);
        // Only the level changed: the run's start stays at 3.2 m, in feet.
        Assert.Equal(3.2 / 0.3048, ((LocationCurve)wrong.Location).Curve.GetEndPoint(0).Z, 6);
        Assert.Empty(Of(vm, AuditKind.LevelMismatch));
        Assert.Empty(Of(vm, AuditKind.ParameterBinding));
        // Binding the parameter leaves all four pipes with no floor value, so each one is now a
        // FloorMismatch.
        Assert.Equal(4, Of(vm, AuditKind.FloorMismatch).Count());

        await FixAll(vm);
        Assert.Empty(Of(vm, AuditKind.FloorMismatch));
        // The second fix pass writes the floor from each pipe's level: 2 for the re-levelled pipe,
        // 1 for the riser and for the pipe at 1 m.
        Assert.Equal("2", wrong.LookupParameter("Этаж").AsString());
        Assert.Equal("1", riser.LookupParameter("Этаж").AsString());
        Assert.Equal("1", ok.LookupParameter("Этаж").AsString());

        // The model's parameter no longer matches the shared parameter file.
        Fop(("Этаж", Guid.NewGuid()));
        await vm.RunAsync();
        // Col2 holds the GUID the model was bound with, not the new one in the file.
        Assert.Equal(guid.ToString(), Assert.Single(Of(vm, AuditKind.ForeignSharedParameter)).Col2);
    }

    [Fact]
    public async Task InsulationAndNested_FollowTheirHost_AndStrayInsulationIsDeleted()
    {
        // Worksets need worksharing, so the test enables it before creating any.
        _doc.EnableWorksharing("Общие уровни и сетки", "ОВ");
        Pipe pipe = null;
        PipeInsulation moved = null, orphan = null, onTap = null;
        Change(() =>
        {
            var level = Level("1 этаж", 0);
            var other = Workset.Create(_doc, "Изоляция");
            pipe = Pipe(level, P(0, 0, 1), P(5, 0, 1));
            moved = PipeInsulation.Create(_doc, pipe.Id, _insulation, 0.1);
            // The insulation is put on a different workset from its pipe, so it is reported as
            // WorksetMismatch.
            moved.WorksetId = other.Id;
            orphan = PipeInsulation.Create(_doc, Pipe(level, P(0, 2, 1), P(5, 2, 1)).Id, _insulation, 0.1);
            // Clearing the host makes this insulation an orphan.
            orphan.HostElementId = ElementId.InvalidElementId;
            var tee = FamilySymbol.Make(_doc, "Врезка", "Врезка", BuiltInCategory.OST_PipeFitting);
            tee.Connectors.Add((XYZ.Zero, XYZ.BasisX, Domain.DomainPiping, ConnectorProfileType.Round, 0.05));
            tee.Activate();
            var tap = _doc.Create.NewFamilyInstance(P(8, 0, 1), tee, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            ((MechanicalFitting)tap.MEPModel).PartType = PartType.TapAdjustable;
            onTap = PipeInsulation.Create(_doc, tap.Id, _insulation, 0.1);
        });
        // The file offers "Секция", so the binding fix can add the inherited parameter to the
        // model.
        Fop(("Секция", Guid.NewGuid()));
        var vm = Open();
        vm.FloorParameter = "";
        // Names the parameter that insulation must take from its host, which the InheritMismatch
        // check compares.
        vm.InheritParameters = "Секция";

        await vm.RunAsync();
        Assert.Equal([moved.Id.Value], Of(vm, AuditKind.WorksetMismatch).Select(r => r.Issue.ElementId));
        Assert.Equal(new[] { orphan.Id.Value, onTap.Id.Value }, Of(vm, AuditKind.OrphanInsulation).Select(r => r.Issue.ElementId).OrderBy(x => x));
        await FixAll(vm);
        Assert.Empty(Of(vm, AuditKind.WorksetMismatch));
        Assert.Empty(Of(vm, AuditKind.OrphanInsulation));
        // The orphan is deleted, while the mis-workset insulation is kept and moved onto its
        // pipe's workset.
        Assert.Null(_doc.GetElement(orphan.Id));
        Assert.Equal(pipe.WorksetId, moved.WorksetId);

        // The inherited parameter was added from the ФОП by the binding fix; now the values differ.
        Change(() =>
        {
            pipe.LookupParameter("Секция").Set("А");
            moved.LookupParameter("Секция").Set("Б");
        });
        // A new run picks up the values set in the transaction above.
        await vm.RunAsync();
        var row = Assert.Single(Of(vm, AuditKind.InheritMismatch));
        // Col2 is the insulation's value and Col3 the host's value.
        Assert.Equal(("Б", "А"), (row.Col2, row.Col3));
        // FixAsync fixes the single row, copying the host's value onto the insulation.
        await vm.FixAsync(row);
        Assert.Equal("А", moved.LookupParameter("Секция").AsString());
        Assert.Empty(Of(vm, AuditKind.InheritMismatch));
    }

    [Fact]
    public async Task ModelWideChecks_FindLinksDatumsAndClutter_AndTheFixesClearThem()
    {
        _doc.EnableWorksharing("Общие уровни и сетки", "ОВ");
        // This user name is the prefix of the workset created below, which the audit reports as a
        // personal workset.
        _doc.Application.Username = "ivanov";
        Level pinned = null, loose = null, twin = null;
        RevitLinkInstance link = null;
        ParameterFilterElement unusedFilter = null;
        View unusedTemplate = null;
        Pipe first = null, copy = null;
        ImportInstance cad = null;
        Change(() =>
        {
            // This level is pinned and monitors a link, so it passes the levels and grids check.
            pinned = Level("1 этаж", 0);
            pinned.Pinned = true;
            pinned.MonitorsLinkElement = true;
            loose = Level("2 этаж", 3);
            // This level monitors a link but is not pinned, so it is the one LevelsGrids row.
            loose.MonitorsLinkElement = true;
            // This level is at the same 3 m as the level above, so both are reported as
            // DuplicateLevelElevation.
            twin = Level("2 этаж (АР)", 3);
            twin.Pinned = true;
            twin.MonitorsLinkElement = true;
            link = RevitLinkInstance.Make(_doc, new Document(), "АР_Корпус1.rvt");
            ((RevitLinkType)_doc.GetElement(link.GetTypeId())).PointAt(@"C:\Work\АР_Корпус1.rvt", LinkedFileStatus.Loaded);
            Workset.Create(_doc, "ivanov_черновик");
            var view = View.Make3D(_doc, "3D");
            // Template A is applied to no view and is reported as unused, while template B is
            // assigned to the view.
            unusedTemplate = view.MakeTemplate("Шаблон А");
            view.ViewTemplateId = view.MakeTemplate("Шаблон Б").Id;
            var cats = new List<ElementId> { new(BuiltInCategory.OST_PipeCurves) };
            // The filter "Трубы" is applied to no view and is reported, while "Воздуховоды" is
            // added to the view.
            unusedFilter = ParameterFilterElement.Create(_doc, "Трубы", cats);
            view.AddFilter(ParameterFilterElement.Create(_doc, "Воздуховоды", cats).Id);
            // Only the group named "Группа1" is expected among the UnnamedGroups rows.
            GroupType.Make(_doc, "Группа1").Place();
            GroupType.Make(_doc, "Узел стояка В1").Place();
            var cadType = _doc.AddElement(new CADLinkType());
            // An import that is not linked is reported as ImportedCad.
            cad = _doc.AddElement(new ImportInstance { IsLinked = false });
            cad.SetTypeId(cadType.Id);
            first = Pipe(pinned, P(0, 0, 1), P(5, 0, 1));
            // This copy is the first pipe with its ends swapped and still counts as identical; the
            // later element is reported and deleted, and the first is kept.
            copy = Pipe(pinned, P(5, 0, 1), P(0, 0, 1));
            // This pipe lies 1 m aside, so it is not a duplicate.
            Pipe(pinned, P(0, 1, 1), P(5, 1, 1));
        });
        var vm = Open();
        vm.FloorParameter = "";

        await vm.RunAsync();
        Assert.Equal([loose.Id.Value], Of(vm, AuditKind.LevelsGrids).Select(r => r.Issue.ElementId));
        Assert.Equal(new[] { loose.Id.Value, twin.Id.Value }, Of(vm, AuditKind.DuplicateLevelElevation).Select(r => r.Issue.ElementId).OrderBy(x => x));
        var linkRow = Assert.Single(Of(vm, AuditKind.LinkPinWorkset));
        // The proposed workset is "00_Связи_" followed by the link name without its .rvt
        // extension.
        Assert.Equal("00_Связи_АР_Корпус1", linkRow.Col3);
        Assert.Equal("путь на локальный диск", Assert.Single(Of(vm, AuditKind.LinkPaths)).Col1);
        Assert.Equal("ivanov", Assert.Single(Of(vm, AuditKind.PersonalWorksets)).Col1);
        Assert.Equal(new[] { unusedTemplate.Id.Value, unusedFilter.Id.Value }, Of(vm, AuditKind.UnusedTemplatesFilters).Select(r => r.Issue.ElementId).OrderBy(x => x));
        Assert.Equal("Группа1", Assert.Single(Of(vm, AuditKind.UnnamedGroups)).Name);
        Assert.Equal([cad.Id.Value], Of(vm, AuditKind.ImportedCad).Select(r => r.Issue.ElementId));
        Assert.Equal([copy.Id.Value], Of(vm, AuditKind.IdenticalInstances).Select(r => r.Issue.ElementId));

        await FixAll(vm);
        foreach (var kind in new[] { AuditKind.LevelsGrids, AuditKind.LinkPinWorkset, AuditKind.UnusedTemplatesFilters, AuditKind.ImportedCad, AuditKind.IdenticalInstances })
            Assert.Empty(Of(vm, kind));
        // The fixes pin both the link and the unpinned level.
        Assert.True(link.Pinned && loose.Pinned);
        Assert.Equal("00_Связи_АР_Корпус1", _doc.GetWorksetTable().GetWorkset(link.WorksetId).Name);
        Assert.Null(_doc.GetElement(copy.Id));
        Assert.NotNull(_doc.GetElement(first.Id));
        // Deleting the import also leaves no CADLinkType in the model.
        Assert.Empty(new FilteredElementCollector(_doc).OfClass(typeof(CADLinkType)));
        // Display-only checks stay until the user acts.
        Assert.Single(Of(vm, AuditKind.UnnamedGroups));
    }

    [Fact]
    public async Task LinkWorkset_IsProposedByTheMaskOfTheSavedWorksetsTemplate()
    {
        _doc.EnableWorksharing("Общие уровни и сетки", "ОВ");
        Change(() => RevitLinkInstance.Make(_doc, new Document(), "АР_Корпус1.rvt"));
        // A workset template saved with a link naming mask replaces the default "00_Связи_"
        // proposal.
        TestHost.Get<IWorksetTemplateStore>().Save(Path.Combine(_dir, "Шаблон.json"),
            new WorksetTemplate { LinkNaming = new LinkWorksetNamingSettings { Mask = "ZL_{имя}" } });

        var vm = Open();
        await vm.RunAsync();

        // The mask's {имя} is filled with the link name without its extension.
        Assert.Equal("ZL_АР_Корпус1", Assert.Single(Of(vm, AuditKind.LinkPinWorkset)).Col3);
    }

    [Fact]
    public async Task JointsAndTags_AreReportedInTheirScope()
    {
        Pipe a = null, b = null, c = null;
        View view = null;
        Change(() =>
        {
            var level = Level("1 этаж", 0);
            // The three pipes are joined in a line c–a–b, with a in the middle.
            a = Pipe(level, P(0, 0, 1), P(5, 0, 1));
            b = Pipe(level, P(5, 0, 1), P(9, 0, 1));
            c = Pipe(level, P(-4, 0, 1), P(0, 0, 1));
            a.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(0.1 / 0.3048);
            // Runs a and c are 100 mm and b is 80 mm, so the a–b joint is the one size mismatch,
            // shown as "ø100 / ø80".
            b.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(0.08 / 0.3048);
            c.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(0.1 / 0.3048);
            a.ConnectorManager.Lookup(1).ConnectTo(b.ConnectorManager.Lookup(0));
            a.ConnectorManager.Lookup(0).ConnectTo(c.ConnectorManager.Lookup(1));
            view = View.Make3D(_doc, "3D");
            var mark = FamilySymbol.Make(_doc, "Марка", "Марка", BuiltInCategory.OST_GenericModel);
            mark.Label = "Марка";
            mark.Activate();
            // Both a and c get a "Марка" parameter, but only c's has a value, so only a's tag is
            // reported as empty.
            a.AddParameter("Марка", StorageType.String);
            c.AddParameter("Марка", StorageType.String, "Т1-1");
            IndependentTag.Create(_doc, mark.Id, view.Id, new Reference(a), false, TagOrientation.Horizontal, XYZ.Zero);
            IndependentTag.Create(_doc, mark.Id, view.Id, new Reference(c), false, TagOrientation.Horizontal, XYZ.Zero);
        });
        var vm = Open();

        await vm.RunAsync();
        var joint = Assert.Single(Of(vm, AuditKind.SizeMismatch));
        Assert.Equal("ø100 / ø80", joint.Col1);
        Assert.Equal([a.Id.Value], Of(vm, AuditKind.EmptyTag).SelectMany(r => r.Issue.ShowIds));

        // Only c is selected: its joint with a has equal sizes and its tag shows a value, so the
        // selection scope yields neither row.
        new UIApplication(_doc).ActiveUIDocument.Selection.SetElementIds([c.Id]);
        vm.Scope = AuditScope.Selection;
        await vm.RunAsync();
        Assert.Empty(Of(vm, AuditKind.SizeMismatch));
        Assert.Empty(Of(vm, AuditKind.EmptyTag));
    }

    /// <summary>
    /// Defines a level-name regex, a required "ADSK_Марка" with fill value Т1 and a format pattern,
    /// and a list of allowed materials; the leading // line is part of the text the loader reads.
    /// </summary>
    private const string Eir = """
        // EIR заказчика
        {
          "format": "LorroFen.Standard", "version": 1, "name": "EIR ОВ",
          "groups": [ { "title": "Модель", "checks": [
            { "id": "levels", "type": "name", "title": "Имена уровней", "target": "levels", "regex": "^ОВ_" },
            { "id": "mark", "type": "requiredParameters", "title": "Марка труб",
              "rows": [ { "categories": [ "OST_PipeCurves" ], "parameter": "ADSK_Марка", "fill": "Т1", "format": "^Т\\d$" } ] },
            { "id": "material", "type": "valueFormat", "title": "Материал", "filter": { "categories": [ "OST_PipeCurves" ] },
              "parameters": [ "Материал" ], "values": [ "Сталь", "Медь" ] }
          ] } ]
        }
        """;

    [Fact]
    public async Task CustomerStandard_FromAFile_ChecksNamesRequiredParametersAndFormats()
    {
        Pipe empty = null, badMark = null, good = null;
        Change(() =>
        {
            var level = Level("ОВ_1 этаж", 0);
            // "Level 2" fails the ^ОВ_ name rule, so it is the one name row.
            Level("Level 2", 3);
            empty = Pipe(level, P(0, 0, 1), P(5, 0, 1));
            badMark = Pipe(level, P(0, 1, 1), P(5, 1, 1));
            good = Pipe(level, P(0, 2, 1), P(5, 2, 1));
            // The first pipe has an empty mark, the second has "X", which fails ^Т\d$, and the
            // third has Т2, which passes.
            empty.AddParameter("ADSK_Марка", StorageType.String);
            badMark.AddParameter("ADSK_Марка", StorageType.String, "X");
            good.AddParameter("ADSK_Марка", StorageType.String, "Т2");
            // "сталь" differs from the allowed "Сталь" only in case; the row proposes "Сталь" as
            // its value.
            empty.AddParameter("Материал", StorageType.String, "сталь");
            badMark.AddParameter("Материал", StorageType.String, "Медь");
            good.AddParameter("Материал", StorageType.String, "Медь");
        });
        var file = Path.Combine(_dir, "eir.json");
        File.WriteAllText(file, Eir);
        var vm = Open();
        vm.FloorParameter = "";
        // Attach adds the standard from the file and returns it, so the test can switch it off
        // later.
        var std = vm.Attach(file);

        await vm.RunAsync();
        var rows = vm.Rows.Where(r => r.Issue.CheckId.StartsWith("std:")).ToList();
        // Each row from the standard is grouped as the standard name, " · ", then the group title.
        Assert.All(rows, r => Assert.Equal("EIR ОВ · Модель", r.Group));
        Assert.Equal("Level 2", Assert.Single(rows, r => r.Title == "Имена уровней").Name);
        var marks = rows.Where(r => r.Title == "Марка труб").ToList();
        Assert.Equal(new[] { empty.Id.Value, badMark.Id.Value }, marks.Select(r => r.Issue.ElementId).OrderBy(x => x));
        Assert.Equal("Т1", marks.Single(r => r.Issue.ElementId == empty.Id.Value).Col3);
        Assert.Equal("не по формату", marks.Single(r => r.Issue.ElementId == badMark.Id.Value).Col3);
        var material = Assert.Single(rows, r => r.Title == "Материал");
        Assert.Equal((empty.Id.Value, "Сталь"), (material.Issue.ElementId, material.Issue.Value));

        await FixAll(vm);
        Assert.Equal("Т1", empty.LookupParameter("ADSK_Марка").AsString());
        Assert.Equal("Сталь", empty.LookupParameter("Материал").AsString());
        // The rows from the standard that remain after the fixes can none of them be fixed, such
        // as the bad-format mark and the level name.
        Assert.Empty(vm.Rows.Where(r => r.Issue.CheckId.StartsWith("std:") && r.CanFix));

        // A standard switched off adds nothing.
        std.Enabled = false;
        await vm.RunAsync();
        Assert.DoesNotContain(vm.Rows, r => r.Issue.CheckId.StartsWith("std:"));
    }
}
