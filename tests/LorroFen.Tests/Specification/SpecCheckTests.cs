/*
 * Builds the specification-check view model the way the command does and runs its Check and
 * ApplyFixes on a model with one steel pipe type and one pipe. The last test uses a pipe fitting
 * instead. Check returns one row per issue found. The tests then fill in values or tick rows and
 * apply them, writing to the project through a shared parameter file or, for a family instance,
 * into the family itself. Running Check again after applying shows which issues remain.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LorroFen.Core.SpecCheck;
using LorroFen.Services;
using LorroFen.Services.Common;
using LorroFen.ViewModels.SpecCheck;

namespace LorroFen.Tests.Specification;

/// <summary>
/// «Проверка спецификации», as its window runs it: the view model built the way the command builds it
/// (parameters from the plugin settings through Host) checks stand-in pipes and a fitting and fixes
/// the checked rows.
/// </summary>
public class SpecCheckTests : IDisposable
{
    /// <summary>
    /// These are the names the assertions look for. They match the parameter names the check reads
    /// from the plugin settings, as the rows found below show.
    /// </summary>
    private const string Name = "ADSK_Наименование", Unit = "ADSK_Единица измерения", Quantity = "ADSK_Количество",
        Grouping = "ADSK_Группирование", Maker = "ADSK_Завод-изготовитель", Mark = "ADSK_Марка";

    private readonly string _appData = Directory.CreateTempSubdirectory("speccheck").FullName;
    private readonly string _oldAppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly Document _doc = new();
    private readonly UIApplication _app;
    private readonly PipeType _steel;
    private readonly Pipe _pipe;

    public SpecCheckTests()
    {
        // This is set before TestHost.Get, so settings this test reads or writes land in its own
        // folder. TestHost restores the value after starting the container.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        // The window reads the parameter names from the plugin settings through the container.
        TestHost.Get<INonModeledSettingsService>();
        _app = new UIApplication(_doc);
        using var tx = new Transaction(_doc, "model");
        tx.Start();
        var level = Level.Create(_doc, 0);
        // The type has a name and a unit, an empty mark and no manufacturer at all.
        _steel = ElementType.Make<PipeType>(_doc, "Сталь", BuiltInCategory.OST_PipeCurves);
        _steel.AddParameter(Name, StorageType.String, "Труба стальная");
        _steel.AddParameter(Unit, StorageType.String, "м");
        _steel.AddParameter(Mark, StorageType.String);
        // 10 m of pipe counted as 4; the grouping is locked by a formula and empty.
        _pipe = Pipe.Create(_doc, null, _steel.Id, level.Id, XYZ.Zero, new XYZ(10 / 0.3048, 0, 0));
        _pipe.AddParameter(Quantity, StorageType.Double, 4.0);
        _pipe.AddParameter(Grouping, StorageType.String, null, readOnly: true);
        tx.Commit();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldAppData);
        Directory.Delete(_appData, true);
    }

    /// <summary>
    /// Each call builds a fresh view model, so state such as SharedFile set in one test does not
    /// carry into another.
    /// </summary>
    private SpecCheckViewModel ViewModel() => new(_app, RevitTaskQueue.Create("SpecCheckQueue"));

    /// <summary>
    /// Single throws unless exactly one row has the kind, so each lookup also checks that an issue
    /// is not reported twice.
    /// </summary>
    private static SpecIssueRow Row(IEnumerable<SpecIssueRow> rows, IssueKind kind) => rows.Single(r => r.Issue.Kind == kind);

    [Fact]
    public void Check_FindsMissingLockedEmptyAndQuantityBelowTheModel()
    {
        var rows = ViewModel().Check(_app);

        // Four issues are expected: the manufacturer missing everywhere, the locked empty
        // grouping, the empty type mark, and a quantity of 4 against 10 m of modelled pipe.
        Assert.Equal(4, rows.Count);
        var missing = Row(rows, IssueKind.Missing);
        Assert.Equal(Maker, missing.Parameter);
        Assert.True(missing.IsSystem);
        var locked = Row(rows, IssueKind.Locked);
        Assert.Equal(Grouping, locked.Parameter);
        Assert.True(locked.NeedsFamily);
        var empty = Row(rows, IssueKind.Empty);
        Assert.Equal(Mark, empty.Parameter);
        Assert.True(empty.Issue.IsTypeParameter);
        var under = Row(rows, IssueKind.QuantityUnder);
        // QuantityFix maps the element id value to the quantity the model gives, here the pipe's
        // 10 m.
        Assert.Equal(10, under.Issue.QuantityFix[_pipe.Id.Value], 3);
    }

    [Fact]
    public void Fix_AddsTheProjectParameterFromTheSharedFile_AndWritesValuesAndQuantity()
    {
        string fop = Path.Combine(_appData, "ФОП.txt");
        // This is a minimal tab-separated shared parameter file: one group with id 1 and one text
        // parameter for the manufacturer in that group, with a fresh GUID on each run.
        File.WriteAllLines(fop, [
            "*GROUP\tID\tNAME", "GROUP\t1\tADSK",
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE",
            $"PARAM\t{Guid.NewGuid()}\t{Maker}\tTEXT\t\t1\t1"
        ]);
        var vm = ViewModel();
        vm.SharedFile = fop;
        var rows = vm.Check(_app);
        Row(rows, IssueKind.Missing).Value = "ООО «Завод»";
        Row(rows, IssueKind.Empty).Value = "Т-1";
        // Only the quantity row is ticked by hand. The write count of 3 below shows that the two
        // rows given a value are taken as well, while the locked row is not.
        Row(rows, IssueKind.QuantityUnder).IsChecked = true;

        var (added, written, problems) = vm.ApplyFixes(rows.Where(r => r.IsChecked).ToList(), null);

        Assert.Empty(problems);
        // One parameter is added (the manufacturer, bound from the file) and three values are
        // written: manufacturer, mark and quantity.
        Assert.Equal((1, 3), (added, written));
        Assert.Equal("ООО «Завод»", _steel.LookupParameter(Maker).AsString());
        Assert.Equal("Т-1", _steel.LookupParameter(Mark).AsString());
        Assert.Equal(10, _pipe.LookupParameter(Quantity).AsDouble(), 3);
        // Only the formula-locked grouping is left: it needs the family editor.
        Assert.Equal(IssueKind.Locked, Assert.Single(vm.Check(_app)).Issue.Kind);
    }

    [Fact]
    public void Fix_AddsAMissingParameterToTheFamily_ReloadsIt_AndWritesTheValue()
    {
        string fop = Path.Combine(_appData, "ФОП.txt");
        // This file has only the group and parameter lines, without the header rows the other test
        // writes.
        File.WriteAllLines(fop, ["GROUP\t1\tADSK", $"PARAM\t{Guid.NewGuid()}\t{Grouping}\tTEXT\t\t1\t1"]);
        FamilyInstance elbow;
        using (var tx = new Transaction(_doc, "fitting"))
        {
            tx.Start();
            // Deleting the pipe leaves only the fitting. Its family already has every checked
            // parameter except the grouping, so Check finds exactly one row.
            _doc.Delete(_pipe.Id);
            var symbol = FamilySymbol.Make(_doc, "Отвод", "90°", BuiltInCategory.OST_PipeFitting);
            symbol.Activate();
            foreach (var name in new[] { Name, Unit, Maker, Mark, Quantity })
                symbol.Family.InstanceParameters.Add((name, name == Quantity ? StorageType.Double : StorageType.String));
            elbow = _doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
            foreach (var (name, value) in new[] { (Name, "Отвод 90°"), (Unit, "шт"), (Maker, "Завод"), (Mark, "О-90") })
                elbow.LookupParameter(name).Set(value);
            elbow.LookupParameter(Quantity).Set(1.0);
            tx.Commit();
        }
        var vm = ViewModel();
        vm.SharedFile = fop;
        var row = Assert.Single(vm.Check(_app));
        Assert.Equal((IssueKind.Missing, Grouping, true), (row.Issue.Kind, row.Parameter, row.FamilyMode));
        row.Value = "ОВ-1";

        var (added, written, problems) = vm.ApplyFixes([row], null);

        Assert.Empty(problems);
        Assert.Equal((1, 1), (added, written));
        Assert.Equal("ОВ-1", elbow.LookupParameter(Grouping).AsString());
        Assert.Empty(vm.Check(_app));
    }
}
