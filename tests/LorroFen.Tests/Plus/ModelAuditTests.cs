using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Core.ModelAudit;
using LorroFen.Services.BIM.ModelAudit;
using LorroFen.Services.BIM.Standards;
using LorroFen.ViewModels.BIM.ModelAudit;

namespace LorroFen.Tests.Plus;

/// <summary>The model audit as the command builds it: settings from the model, the view model over the
/// built-in checks and the customer standards, fixes through its Revit queue.</summary>
public class ModelAuditTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrofen-audit").FullName;
    private readonly Document _doc = new();
    private readonly ElementId _system, _steel, _insulation;

    public ModelAuditTests()
    {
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

    private static XYZ P(double x, double y, double z) => new(x / 0.3048, y / 0.3048, z / 0.3048);

    private void Change(Action change)
    {
        using var tx = new Transaction(_doc, "test");
        tx.Start();
        change();
        tx.Commit();
    }

    private Pipe Pipe(Level level, XYZ a, XYZ b) => Autodesk.Revit.DB.Plumbing.Pipe.Create(_doc, _system, _steel, level?.Id ?? ElementId.InvalidElementId, a, b);

    private Level Level(string name, double m)
    {
        var level = Autodesk.Revit.DB.Level.Create(_doc, m / 0.3048);
        level.Name = name;
        return level;
    }

    /// <summary>A shared parameter file (ФОП) in the host's format.</summary>
    private void Fop(params (string Name, Guid Guid)[] parameters)
    {
        var path = Path.Combine(_dir, "fop.txt");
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
        var standards = profile.Settings.Standards.Select(link => StandardStore.Read(link, profile.StandardCopies)).ToList();
        return new ModelAuditViewModel(_doc, profile, standards, ModelAuditService.Levels(_doc), ModelAuditService.InstanceTextParameters(_doc), 0);
    }

    private static IEnumerable<AuditRow> Of(ModelAuditViewModel vm, AuditKind kind) => vm.Rows.Where(r => r.Issue.Kind == kind);

    private static async Task FixAll(ModelAuditViewModel vm)
    {
        foreach (var row in vm.Rows) row.IsChecked = true;
        await vm.FixCheckedAsync();
    }

    [Fact]
    public async Task LevelsFloorsAndRisers_AreFound_AndTheFloorParameterIsAddedAndWritten()
    {
        Pipe wrong = null, ok = null, riser = null, loose = null;
        Change(() =>
        {
            var first = Level("1 этаж", 0);
            Level("2 этаж", 3);
            wrong = Pipe(first, P(0, 0, 3.2), P(5, 0, 3.2));
            ok = Pipe(first, P(0, 2, 1), P(5, 2, 1));
            riser = Pipe(first, P(8, 0, 0.5), P(8, 0, 5.5));
            loose = Pipe(null, P(0, 4, 1), P(5, 4, 1));
        });
        var guid = Guid.NewGuid();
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
        Assert.Empty(Of(vm, AuditKind.FloorMismatch));

        await FixAll(vm);
        Assert.Equal("2 этаж", ((Level)_doc.GetElement(wrong.LevelId)).Name);
        Assert.Equal(3.2 / 0.3048, ((LocationCurve)wrong.Location).Curve.GetEndPoint(0).Z, 6);
        Assert.Empty(Of(vm, AuditKind.LevelMismatch));
        Assert.Empty(Of(vm, AuditKind.ParameterBinding));
        Assert.Equal(4, Of(vm, AuditKind.FloorMismatch).Count());

        await FixAll(vm);
        Assert.Empty(Of(vm, AuditKind.FloorMismatch));
        Assert.Equal("2", wrong.LookupParameter("Этаж").AsString());
        Assert.Equal("1", riser.LookupParameter("Этаж").AsString());
        Assert.Equal("1", ok.LookupParameter("Этаж").AsString());

        // The model's parameter no longer matches the shared parameter file.
        Fop(("Этаж", Guid.NewGuid()));
        await vm.RunAsync();
        Assert.Equal(guid.ToString(), Assert.Single(Of(vm, AuditKind.ForeignSharedParameter)).Col2);
    }
}
