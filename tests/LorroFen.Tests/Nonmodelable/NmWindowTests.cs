/*
 * Runs the calculation window's view model end to end. The model has two pipes on separate piping
 * systems, the bundled family is loaded and the settings are saved in the project. The test then
 * selects systems, calculates, applies to the model, adds a manual row and stores the catalogue in
 * the project. Files in the LorroFen application-data folder are deleted first, so settings and
 * catalogue from earlier runs do not carry over.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using LorroFen.Core.Nonmodelable;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.GALVODOR.Nonmodelable;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;

namespace LorroFen.Tests.Nonmodelable;

/// <summary>The calculation window's view model, built as its command builds it, on stand-in pipes with systems.</summary>
public class NmWindowTests
{
    [Fact]
    public void The_window_calculates_checked_systems_applies_the_plan_and_manual_rows_and_saves_the_catalog()
    {
        var service = TestHost.Get<INonModeledSettingsService>();
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
        foreach (var file in new[] { "NonModeledSettings.json", "nonmodelable.json" })
            File.Delete(Path.Combine(appData, file));
        var doc = new Document();
        var elements = TestHost.Get<INonModeledElementsService>();
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            var level = Level.Create(doc, 0);
            var steel = ElementType.Make<PipeType>(doc, "Сталь").Id;
            // Makes a piping system type whose abbreviation equals its name.
            PipingSystemType System(string abbreviation)
            {
                var type = ElementType.Make<PipingSystemType>(doc, abbreviation);
                type.Abbreviation = abbreviation;
                return type;
            }
            // Pipes 10 ft long, that is 3.048 m, with a 20 mm diameter.
            var heating = Pipe.Create(doc, System("Т1").Id, steel, level.Id, XYZ.Zero, new XYZ(10, 0, 0));
            heating.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(20 / 304.8);
            var water = Pipe.Create(doc, System("В1").Id, steel, level.Id, new XYZ(0, 5, 0), new XYZ(10, 5, 0));
            water.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(20 / 304.8);
            var settings = service.LoadSettings(doc);
            elements.LoadFamilyFromFile(doc, NmPlacement.BundledFamilyPath(), settings);
            t.Commit();
            // Settings are saved after the transaction commits.
            service.SaveSettings(doc, settings, NonModeledSettingsStorage.Project);
        }

        var vm = new NmWindowViewModel(doc, service, elements);
        // The pipes carry no ADSK system parameter: the catalogue reads Revit's system names.
        vm.SelectedSystemParameter = vm.SystemParameterOptions.Single(o => o.Value == NmCatalog.BuiltInSystemParameter);
        // Both systems are listed; their order is ignored.
        Assert.Equal(new[] { "Т1 1", "В1 1" }.OrderBy(s => s), vm.Systems.Where(s => s.IsSystem).Select(s => s.Name).OrderBy(s => s));
        // B1 is unchecked, so only T1 is calculated.
        vm.SetSystemsChecked(vm.Systems.Where(s => s.Name == "В1 1"), false);
        vm.CalculateCommand.Execute(null);

        Assert.All(vm.Results, r => { Assert.Equal("Т1 1", r.System); Assert.Equal("Новая", r.Status); });
        // DN20, 3,048 m, bare: 0,12 kg/m → 0,366 → 0,4.
        Assert.Equal(Numbers(0.4), vm.Results.Single(r => r.Plan.TypeId == "bz-pipe-fix").NewQuantity);
        Assert.Contains(vm.Results, r => r.Plan.TypeId == "bz-paint");
        // Each unapplied result has one pending entry.
        Assert.Equal(vm.Results.Count, vm.PendingSummary().Count);

        // After applying, every row matches the model, nothing is pending, and there is one
        // instance per result.
        Assert.True(vm.ApplyToModel());
        Assert.All(vm.Results, r => Assert.Equal("Совпадает", r.Status));
        Assert.Empty(vm.PendingSummary());
        int placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).GetElementCount();
        Assert.Equal(vm.Results.Count, placed);

        // The first manual catalogue type with quantity 40 is the only pending change, and
        // applying it adds exactly one instance.
        vm.AddManualFromCatalogCommand.Execute(vm.ManualTypes[0]);
        vm.ManualItems[0].Quantity = "40";
        Assert.Single(vm.PendingSummary());
        Assert.True(vm.ApplyToModel());
        Assert.Equal(placed + 1, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).GetElementCount());
        Assert.True(vm.ManualItems[0].IsPlaced);

        // Storage is switched to the project before SaveCatalogIfChanged, and NmStore.Load reads
        // the catalogue back from the document.
        vm.StoreInProjectCommand.Execute(null);
        vm.SaveCatalogIfChanged();
        var stored = NmStore.Load(doc);
        Assert.Equal(NmStorage.Project, stored.Storage);
        Assert.NotNull(stored.Catalog.FindType("bz-pipe-fix"));
    }

    /// <summary>
    /// Formats in the current culture, so 0.4 is written with that culture's decimal separator, as
    /// the view model's quantity is.
    /// </summary>
    private static string Numbers(double value) => value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
}
