/*
 * Covers the path from a non-modelled materials calculation to dummy family instances in a
 * workshared document. Plan reads the dummies already placed with the chosen symbol and indexes
 * them by element id. NmPlanner then compares them with the calculation and the catalogue and
 * gives rows marked New, Same, Changed or Delete. ApplyPlan carries those rows out, ApplyManual
 * places manually entered rows, and both run inside Apply's transaction. The first test goes
 * through place, re-plan, change and re-apply. The second checks that EnsureSymbol gives no
 * symbol, and a problem text instead, while the family, the quantity parameter or the workset is
 * not there.
 */
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.Nonmodelable;
using LorroFen.Models.GALVODOR;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.GALVODOR.Nonmodelable;

namespace LorroFen.Tests.Nonmodelable;

/// <summary>Applying a plan to the dummy family of the bundled file, on a workshared stand-in model.</summary>
public class NmPlacementTests
{
    private static NmPlanRow[] Plan(Document doc, INonModeledElementsService elements, ElementId symbolId,
        NonModeledSettingsModel settings, NmCatalog catalog, NmCalculation calc, out Dictionary<long, NmPlacedElement> placed)
    {
        // The out dictionary is keyed by the instance id as a long, so that ApplyPlan can find the
        // instance behind a Changed or Delete row.
        var read = NmPlacement.ReadPlaced(doc, elements, symbolId, settings);
        placed = read.ToDictionary(p => (long)p.Id.ToInt());
        // ToArray fixes the rows, so the asserts and ApplyPlan enumerate the same set.
        return NmPlanner.Plan(calc, read.Select(p => p.ToPlaced()), catalog).ToArray();
    }

    private static void Apply(Document doc, Action action)
    {
        using var t = new Transaction(doc, "apply");
        t.Start();
        action();
        t.Commit();
    }

    [Fact]
    public void The_plan_places_updates_and_deletes_marked_dummies_and_leaves_manual_rows()
    {
        var doc = new Document();
        // Worksharing is on so that a workset can be created and assigned to the dummies.
        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий");
        var elements = TestHost.Get<INonModeledElementsService>();
        var settings = new NonModeledSettingsModel { WorksetName = "Немоделируемые", PinElements = true };
        FamilySymbolInfo symbol = null;
        Apply(doc, () =>
        {
            // The family and the workset must exist before EnsureSymbol and the family check below
            // can succeed.
            symbol = elements.LoadFamilyFromFile(doc, NmPlacement.BundledFamilyPath(), settings);
            elements.CreateWorkset(doc, "Немоделируемые");
        });
        Assert.NotNull(NmPlacement.EnsureSymbol(doc, elements, settings, out var problem));
        Assert.Null(problem);
        Assert.True(NmFamily.Check(doc, elements, settings).Ready);

        var catalog = new NmCatalog();
        catalog.Types.Add(new NmType { Id = "glue", Name = "Клей", Unit = "л", Mark = "K-414", Maker = "К-ФЛЕКС" });
        catalog.Types.Add(new NmType { Id = "tape", Name = "Лента", Unit = "м" });
        var calc = new NmCalculation();
        // Glue in T1 with a pack note, and tape in both T1 and T2: three results in all.
        calc.Results.Add(new NmResult { TypeId = "glue", System = "Т1", Quantity = 1.5, PackNote = "Упаковки: 1 × 2,6 л" });
        calc.Results.Add(new NmResult { TypeId = "tape", System = "Т1", Quantity = 20 });
        calc.Results.Add(new NmResult { TypeId = "tape", System = "Т2", Quantity = 7 });

        // No dummies are placed yet, so every row is New.
        var rows = Plan(doc, elements, symbol.Id, settings, catalog, calc, out var placed);
        Assert.All(rows, r => Assert.Equal(NmChange.New, r.Change));
        var report = new NmApplyReport();
        var manual = new NmManualRow { TypeId = "bz-glycol", Item = new ManualItemModel { SystemName = "Т1", Description = "Пропиленгликоль", Unit = "л", Quantity = 40 } };
        Apply(doc, () =>
        {
            NmPlacement.ApplyPlan(doc, elements, symbol.Id, settings, catalog, rows, placed, report);
            NmPlacement.ApplyManual(doc, elements, symbol.Id, settings, new[] { manual }, Array.Empty<ElementId>(), report);
        });
        // Four placed: three plan rows plus the manual row.
        Assert.Equal(4, report.Placed);
        Assert.Empty(report.Problems);

        var dummies = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(4, dummies.Count);
        // Every dummy is pinned and sits on the workset named in the settings, as PinElements and
        // WorksetName ask.
        var worksetId = doc.GetWorksetTable().GetWorkset(DummyPlacement.ResolveWorkset(doc, settings)).Id;
        Assert.All(dummies, d => { Assert.True(d.Pinned); Assert.Equal(worksetId, d.WorksetId); });
        // The glue row's name, quantity, system, mark and note go into the ADSK parameters, and
        // the category parameter carries AutoIdentifier.
        var glue = Assert.Single(dummies, d => d.LookupParameter("ADSK_Наименование").AsString() == "Клей");
        Assert.Equal(1.5, glue.LookupParameter("ADSK_Количество").AsDouble());
        Assert.Equal("Т1", glue.LookupParameter("ADSK_Система_Имя").AsString());
        Assert.Equal("K-414", glue.LookupParameter("ADSK_Марка").AsString());
        Assert.Equal("Упаковки: 1 × 2,6 л", glue.LookupParameter("ADSK_Примечание").AsString());
        Assert.Equal(NmPlacement.AutoIdentifier, glue.LookupParameter("ADSK_Категория").AsString());

        // Nothing changed: every row is the same; the manual row stays out of the plan.
        rows = Plan(doc, elements, symbol.Id, settings, catalog, calc, out placed);
        // Three rows, not four: the manual instance is not planned.
        Assert.Equal(3, rows.Length);
        Assert.All(rows, r => Assert.Equal(NmChange.Same, r.Change));

        // This drops the T2 tape result and raises the T1 tape from 20 to 25. Planning then gives
        // glue Same, T1 tape Changed and the T2 instance Delete.
        calc.Results.RemoveAt(2);
        calc.Results[1].Quantity = 25;
        rows = Plan(doc, elements, symbol.Id, settings, catalog, calc, out placed);
        Assert.Equal(new[] { NmChange.Same, NmChange.Changed, NmChange.Delete }, rows.Select(r => r.Change));
        report = new NmApplyReport();
        Apply(doc, () => NmPlacement.ApplyPlan(doc, elements, symbol.Id, settings, catalog, rows, placed, report));
        // Nothing placed, one updated, one deleted.
        Assert.Equal((0, 1, 1), (report.Placed, report.Updated, report.Deleted));

        var left = NmPlacement.ReadPlaced(doc, elements, symbol.Id, settings);
        // Glue, T1 tape and the manual dummy remain.
        Assert.Equal(3, left.Count);
        Assert.Equal(25, Assert.Single(left, p => p.TypeId == "tape").Item.Quantity);
        var manualLeft = Assert.Single(left, p => p.Source == NmSource.Manual);
        // ApplyManual stored the new instance's id on the manual item.
        Assert.Equal(manual.Item.RevitElementId, manualLeft.Id);
    }

    [Fact]
    public void Without_the_family_or_with_a_missing_workset_placement_is_refused()
    {
        var doc = new Document();
        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий");
        var elements = TestHost.Get<INonModeledElementsService>();
        // The symbol named here is not loaded yet, and the workset does not exist.
        var settings = new NonModeledSettingsModel { SelectedFamilySymbol = "LorroFen_Немоделируемые : Немоделируемый элемент", WorksetName = "Нет такого" };

        // First refusal: the family is not loaded.
        Assert.Null(NmPlacement.EnsureSymbol(doc, elements, settings, out var problem));
        Assert.Contains("не загружено", problem);

        Apply(doc, () => elements.LoadFamilyFromFile(doc, NmPlacement.BundledFamilyPath(), settings));
        settings.QuantityParameter = "";
        // With the family loaded but the quantity parameter empty, the problem names the quantity.
        Assert.Null(NmPlacement.EnsureSymbol(doc, elements, settings, out problem));
        Assert.Contains("Количество", problem);

        settings.QuantityParameter = "ADSK_Количество";
        Assert.Null(NmPlacement.EnsureSymbol(doc, elements, settings, out problem));
        // With the quantity parameter back, the unknown workset is reported.
        Assert.Contains("Нет такого", problem);
    }
}
