/*
 * Exercises the tool that writes system abbreviations into ADSK_Система_Имя across the model, the
 * active view or the selection. It also covers clearing the parameter and storing the tool's
 * settings in the project or on this computer. The constructor builds three piping systems with
 * pipes, insulation on the supply pipe, a basin linked to the water pipe with two nested parts,
 * and a plan that hides pipe insulation. Window builds the view model that supplies both the
 * settings and the element scope that the service is given.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LorroFen.Core.SystemName;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Services.MEP;
using LorroFen.ViewModels.GALVODOR.Grouping;
using LorroFen.ViewModels.MEP;

namespace LorroFen.Tests.MEP;

public class SystemNameTests
{
    private const string Target = "ADSK_Система_Имя";
    private readonly Document _doc = new();
    private readonly Pipe _supply, _sewer, _bare;
    private readonly PipeInsulation _insulation;
    private readonly FamilyInstance _basin, _mixer, _siphon;
    private readonly ViewPlan _view;

    public SystemNameTests()
    {
        // The settings come from this computer's file: none yet, so the defaults.
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "MEP", "SetSystemName", "config.json");
        // The project test saves to this file too, so it is removed before each test to keep that
        // save from reaching the others.
        if (File.Exists(local)) File.Delete(local);

        using var tx = new Transaction(_doc, "model");
        tx.Start();
        PipingSystemType System(string abbreviation)
        {
            var t = ElementType.Make<PipingSystemType>(_doc, abbreviation + " система");
            t.Abbreviation = abbreviation;
            return t;
        }
        var (t1, b1, k1) = (System("Т1"), System("В1"), System("К1"));
        var steel = ElementType.Make<PipeType>(_doc, "Сталь").Id;
        var level = Level.Create(_doc, 0);
        _supply = Pipe.Create(_doc, t1.Id, steel, level.Id, XYZ.Zero, new XYZ(10, 0, 0));
        _sewer = Pipe.Create(_doc, k1.Id, steel, level.Id, new XYZ(0, 5, 0), new XYZ(10, 5, 0));
        var water = Pipe.Create(_doc, b1.Id, steel, level.Id, new XYZ(20, 0, 0), new XYZ(20, 5, 0));
        _bare = Pipe.Create(_doc, t1.Id, steel, level.Id, new XYZ(0, 9, 0), new XYZ(10, 9, 0));
        _insulation = PipeInsulation.Create(_doc, _supply.Id, ElementType.Make<PipeInsulationType>(_doc, "K-Flex").Id, 0.03);

        var basinType = FamilySymbol.Make(_doc, "Умывальник", "600", BuiltInCategory.OST_PlumbingFixtures);
        basinType.Connectors.Add((XYZ.Zero, -XYZ.BasisY, Domain.DomainPiping, ConnectorProfileType.Round, 0.05));
        basinType.Activate();
        _basin = _doc.Create.NewFamilyInstance(new XYZ(20, 6, 0), basinType, StructuralType.NonStructural);
        // Only the basin is linked, to the water pipe's end; its nested parts get no links of
        // their own.
        _basin.MEPModel.ConnectorManager.Lookup(0).ConnectTo(water.ConnectorManager.Lookup(1));
        FamilyInstance Nested(string family)
        {
            var symbol = FamilySymbol.Make(_doc, family, family, BuiltInCategory.OST_PipeAccessory);
            symbol.Activate();
            var part = _doc.Create.NewFamilyInstance(new XYZ(20, 6, 0), symbol, StructuralType.NonStructural);
            // Setting SuperComponent makes the part nested in the basin.
            part.SuperComponent = _basin;
            return part;
        }
        _mixer = Nested("Смеситель для умывальника");
        _siphon = Nested("Сифон");

        // _bare and the water pipe are left without the parameter, so _bare reports
        // ParameterNotFound.
        foreach (var e in new Element[] { _supply, _sewer, _insulation, _basin, _mixer, _siphon })
            e.AddParameter(Target, StorageType.String);
        _view = ViewPlan.Create(_doc, ViewFamilyType.Make(_doc, "План", ViewFamily.FloorPlan).Id, level.Id);
        // Hiding the insulation category in the plan is what the ActiveView scope test relies on.
        _view.SetCategoryHidden(new ElementId((long)BuiltInCategory.OST_PipeInsulations), true);
        tx.Commit();
    }

    /// <summary>
    /// A missing value reads as "", so unset and cleared values compare alike.
    /// </summary>
    private static string Value(Element e) => e.LookupParameter(Target).AsString() ?? "";

    private SetSystemNameViewModel Window(params ElementId[] selection) =>
        new(_doc, selection, _view.Id, TestHost.Get<ISetSystemNameService>(), TestHost.Get<ISetSystemNameSettingsService>());

    [Fact]
    public void Write_PairsAndHostSystems_OverTheModel_ThenReportsEachElement()
    {
        var service = TestHost.Get<ISetSystemNameService>();
        var vm = Window();
        var report = service.Execute(_doc, vm.ToSettings(), vm.ScopeElements);

        // With the default rules Т1 is written with its pair Т2, and the insulation gets its host
        // pipe's value.
        Assert.Equal("Т1 Т2", Value(_supply));
        Assert.Equal("Т1 Т2", Value(_insulation));
        Assert.Equal("К1", Value(_sewer));
        // The basin gets В1 through its link to the water pipe, and the mixer gets its host
        // basin's value.
        Assert.Equal("В1", Value(_basin));
        Assert.Equal("В1", Value(_mixer));
        Assert.Equal("", Value(_siphon));
        Assert.Equal(ProcessingStatus.ParameterNotFound, report.Single(r => r.ElementId == _bare.Id).Status);
        Assert.Equal(ProcessingStatus.PreviewEmpty, report.Single(r => r.ElementId == _siphon.Id).Status);
        // The five successes are the supply pipe, the insulation, the sewer, the basin and the
        // mixer.
        Assert.Equal(5, report.Count(r => r.Status == ProcessingStatus.Success));

        var again = service.Execute(_doc, vm.ToSettings(), vm.ScopeElements);
        // A second run with nothing to change reports those five as AlreadySet, and the results
        // window counts them in its summary.
        Assert.Equal(5, again.Count(r => r.Status == ProcessingStatus.AlreadySet));
        var shown = new ProcessingResultsViewModel(again, new UIApplication(_doc), "Имя системы");
        Assert.Contains("Уже заполнено: 5", shown.Summary);
    }

    [Fact]
    public void Scope_ViewLeavesOutHiddenCategories_SelectionTakesThePicked_AndClearEmptiesOnlyThem()
    {
        var service = TestHost.Get<ISetSystemNameService>();
        // The selection holds the sewer and the plan view itself; in Selection scope only the
        // sewer remains.
        var vm = Window(_sewer.Id, _view.Id);
        service.Execute(_doc, vm.ToSettings(), vm.ScopeElements);
        // Taken while the scope is still the whole model.
        var model = vm.ScopeCount;
        Assert.Contains(Target, vm.TargetParameters);

        vm.Scope = SystemNameScope.ActiveView;
        // The only element dropped is the insulation, whose category the plan hides.
        Assert.Equal(model - 1, vm.ScopeCount);
        Assert.DoesNotContain(_insulation, vm.ScopeElements);

        vm.Scope = SystemNameScope.Selection;
        Assert.Equal([_sewer], vm.ScopeElements);
        vm.IsClearMode = true;
        // Clear touches only the selected sewer, so the supply pipe keeps its value.
        var report = service.Clear(_doc, vm.ToSettings(), vm.ScopeElements);

        Assert.Equal(ProcessingStatus.Success, report.Single().Status);
        Assert.Equal("", Value(_sewer));
        Assert.Equal("Т1 Т2", Value(_supply));
    }

    [Fact]
    public void Settings_SavedInTheProject_WinOnLoad_AndALockedProjectGivesTheReason()
    {
        var vm = Window();
        vm.Rules.First(r => r.Prefix == "Т1").Pair = "";
        vm.Storage = SystemNameSettingsStorage.Project;
        // SaveSettings returns null when the save succeeds.
        Assert.Null(vm.SaveSettings(vm.ToSettings()));

        var settings = TestHost.Get<ISetSystemNameSettingsService>();
        Assert.Equal(SystemNameSettingsStorage.Project, settings.StorageOf(_doc));
        Assert.Equal("", settings.Load(_doc).Systems.First(r => r.Prefix == "Т1").Pair);
        // Another model has no project copy: it takes this computer's, which every save writes too.
        Assert.Equal(SystemNameSettingsStorage.Local, settings.StorageOf(new Document()));
        Assert.Equal("", settings.Load(new Document()).Systems.First(r => r.Prefix == "Т1").Pair);

        // Once the project information is owned by another user, a project save fails and the
        // returned message names the owner.
        _doc.EnableWorksharing("Общие уровни и сетки", "Рабочий набор 1");
        _doc.Owners[_doc.ProjectInformation.Id.Value] = "Иванов";
        vm.Rules.First(r => r.Prefix == "Т1").Pair = "Т2";
        Assert.Contains("Иванов", vm.SaveSettings(vm.ToSettings()));
    }
}
