/*
 * Checks the non-modelable items calculation on hand-built catalogues and models.
 * NmEngine.Calculate turns catalogue types and the model's pipes, ducts and insulation into
 * quantities per type and system. Uncovered and Catch report which insulation no complex takes,
 * and which complex takes it. NmPlanner.Plan compares results with placed rows, and NmMigration
 * and NmStore read legacy and exported JSON. Each test builds its own catalogue and model, so no
 * state passes between them.
 */
using System.Globalization;
using LorroFen.Core.Nonmodelable;
using LorroFen.Services.GALVODOR.Nonmodelable;

namespace LorroFen.Tests.Nonmodelable;

/// <summary>The calculation engine, the planner and the legacy migration on plain model facts.</summary>
public class NmEngineTests
{
    /// <summary>
    /// Fails unless exactly one result exists for the type and system, so a duplicated or missing
    /// row is caught before its value is checked.
    /// </summary>
    private static NmResult Result(NmCalculation calc, string typeId, string system) =>
        Assert.Single(calc.Results, r => r.TypeId == typeId && r.System == system);

    [Fact]
    public void Fixings_and_paint_are_counted_per_system_with_exclusions_reserve_and_rounding()
    {
        // Three enabled types and one disabled one, each rounding to 0.1.
        var catalog = new NmCatalog();
        // Steps read as diameter-up-to, bare mass, insulated mass; the migration test maps
        // MassUninsulated to the second value. The exclusion lists alternatives split by
        // semicolons.
        catalog.Types.Add(new NmType
        {
            Id = "pipe", Method = NmMethod.PipeFixtures, Rounding = 0.1,
            PipeFixtures = { new NmPipeFixtureStep(15, 0.1, 0.5), new NmPipeFixtureStep(50, 0.2, 1.0) },
            Exclusions = { new NmCondition("Тип", NmOp.Contains, "полипропилен; полиэтилен") }
        });
        // Round ducts pick a step by diameter, rectangular ducts by perimeter.
        catalog.Types.Add(new NmType
        {
            Id = "duct", Method = NmMethod.DuctFixtures, Rounding = 0.1,
            RoundDuctFixtures = { new NmStep(200, 0.3), new NmStep(500, 0.5) },
            RectDuctFixtures = { new NmStep(1000, 0.4), new NmStep(2000, 0.8) }
        });
        // 0.13 per square metre of outer surface with a 5 % reserve. The exclusion must match
        // "Полипропилен PN20" despite the capital letter, so the comparison is expected to ignore
        // case.
        catalog.Types.Add(new NmType { Id = "paint", Method = NmMethod.Paint, PaintRate = 0.13, ReservePercent = 5, Rounding = 0.1,
            Exclusions = { new NmCondition("Тип", NmOp.Contains, "полипропилен") } });
        // Disabled, so it must yield no result even with a nonzero rate.
        catalog.Types.Add(new NmType { Id = "off", Enabled = false, Method = NmMethod.Paint, PaintRate = 1 });

        var model = new NmModel();
        // DN15, insulated, 10 m: step 15, insulated mass 0.5, giving 5.
        model.Pipes.Add(new NmPipe { System = "Т1", NominalDiameterMm = 15, OuterDiameterMm = 57, LengthM = 10, Insulated = true });
        // DN40 falls into the 50 step, bare mass 0.2: 5 m gives 1.
        model.Pipes.Add(new NmPipe { System = "Т1", NominalDiameterMm = 40, OuterDiameterMm = 57, LengthM = 5 });
        // DN100 is past the last step (50), so that step's bare 0.2 applies: 2 m gives 0.4.
        model.Pipes.Add(new NmPipe { System = "Т2", NominalDiameterMm = 100, OuterDiameterMm = 57, LengthM = 2 });
        // Excluded from both fixings and paint by its type value.
        model.Pipes.Add(new NmPipe { System = "Т2", NominalDiameterMm = 20, LengthM = 100, OuterDiameterMm = 25,
            Values = new() { ["Тип"] = "Полипропилен PN20" } });
        // Diameter 250 takes the 500 step: 4·0.5 = 2.
        model.Ducts.Add(new NmDuct { System = "П1", Round = true, DiameterMm = 250, LengthM = 4 });
        // Perimeter 2·(300+200) = 1000 mm takes the 1000 step: 10·0.4 = 4.
        model.Ducts.Add(new NmDuct { System = "П1", WidthMm = 300, HeightMm = 200, LengthM = 10 });

        var calc = NmEngine.Calculate(catalog, model);

        Assert.Equal(6.0, Result(calc, "pipe", "Т1").Quantity, 6);      // 10·0,5 + 5·0,2
        Assert.Equal(0.4, Result(calc, "pipe", "Т2").Quantity, 6);      // above the last step: the last one
        Assert.Equal(6.0, Result(calc, "duct", "П1").Quantity, 6);      // 4·0,5 + perimeter 1000 → 10·0,4
        var paint = Result(calc, "paint", "Т1");
        // Raw is the value before reserve and rounding: π·0.057 m² of surface per metre over the
        // 15 m of Т1, times the rate.
        Assert.Equal(System.Math.PI * 0.057 * 15 * 0.13, paint.Raw, 6);
        Assert.Equal(0.4, paint.Quantity, 6);                           // 0,349·1,05 = 0,367 → 0,4
        Assert.DoesNotContain(calc.Results, r => r.TypeId == "off");
        // The plastic pipe of Т2 is excluded: its 100 m add nothing.
        Assert.Equal(System.Math.PI * 0.057 * 2 * 0.13, Result(calc, "paint", "Т2").Raw, 6);

        // The third argument limits the run to the listed systems, so every result must then be of
        // Т2.
        var onlyT2 = NmEngine.Calculate(catalog, model, new HashSet<string> { "Т2" });
        Assert.All(onlyT2.Results, r => Assert.Equal("Т2", r.System));
    }

    /// <summary>
    /// Complexes are tried in list order, and the first whose rule matches takes the insulation.
    /// Types with a ComplexId count only what their complex took, while "own" uses a rule of its
    /// own.
    /// </summary>
    private static NmCatalog InsulationCatalog()
    {
        var catalog = new NmCatalog();
        // TubeLengthM, 2 m, is the ℓ of the glue and tape formulas below.
        catalog.Complexes.Add(new NmComplex { Id = "kf", Name = "K-FLEX", Rule = new NmRule { Where = NmWhere.All, TubeLengthM = 2,
            Conditions = { new NmCondition(NmParameters.TypeName, NmOp.Contains, "K-FLEX; К-ФЛЕКС") } } });
        // Matches any name containing "ST", which both K-FLEX items also contain, so it only gets
        // what K-FLEX leaves.
        catalog.Complexes.Add(new NmComplex { Id = "st", Name = "Любая ST", Rule = new NmRule { Where = NmWhere.All,
            Conditions = { new NmCondition(NmParameters.TypeName, NmOp.Contains, "ST") } } });
        catalog.Complexes.Add(new NmComplex { Id = "fire", Kind = NmComplexKind.FireProtection, Name = "Огнезащита",
            Rule = new NmRule { Where = NmWhere.Ducts, Conditions = { new NmCondition(NmParameters.TypeName, NmOp.Contains, "ВАЙРЕД") } } });
        // Packs 0.8 and 2.6 are the container sizes the pack note is built from.
        catalog.Types.Add(new NmType { Id = "glue", ComplexId = "kf", Method = NmMethod.ByInsulation, Unit = "л", Rounding = 0.1,
            Packs = { 0.8, 2.6 }, Norms = { new NmNorm(NmWhere.Pipes, NmBase.GlueFormula, 0.3), new NmNorm(NmWhere.Ducts, NmBase.Area, 0.3) } });
        catalog.Types.Add(new NmType { Id = "tape", ComplexId = "kf", Method = NmMethod.ByInsulation, Unit = "м", Rounding = 1,
            Norms = { new NmNorm(NmWhere.Pipes, NmBase.TapeFormula, 1.1) } });
        catalog.Types.Add(new NmType { Id = "st-item", ComplexId = "st", Method = NmMethod.ByInsulation, Rounding = 1,
            Norms = { new NmNorm(NmWhere.All, NmBase.Length, 1) } });
        // Factor 0 with ByFireRating: the rate comes from the table by the EI in the type name.
        catalog.Types.Add(new NmType { Id = "coat", ComplexId = "fire", Method = NmMethod.ByInsulation, Rounding = 0.1,
            Norms = { new NmNorm(NmWhere.Ducts, NmBase.Area, 0, NmNormKind.ByFireRating) },
            FireRatingTable = { new NmStep(30, 0.6), new NmStep(60, 0.8) } });
        // Inverse table: the thickness step gives metres per unit, so length is divided by it
        // rather than multiplied.
        catalog.Types.Add(new NmType { Id = "own", Method = NmMethod.ByInsulation, Rounding = 0.01, ThicknessTableInverse = true,
            OwnRule = new NmRule { Where = NmWhere.Pipes, Conditions = { new NmCondition(NmParameters.TypeName, NmOp.StartsWith, "Rockwool") } },
            ThicknessTable = { new NmStep(10, 100), new NmStep(20, 50) },
            Norms = { new NmNorm(NmWhere.Pipes, NmBase.Length, 0, NmNormKind.ByThickness) } });
        return catalog;
    }

    private static NmModel InsulationModel()
    {
        var model = new NmModel();
        // Outer insulation diameter Dиз = 57 + 2·13 = 83 mm, used by glue and tape.
        model.Insulations.Add(new NmInsulation { System = "Т1", TypeName = "K-FLEX ST 13", HostOuterDiameterMm = 57, ThicknessMm = 13, LengthM = 100 });
        // On a duct with 20 m², glue goes by area: 20·0.3 = 6.0 litres.
        model.Insulations.Add(new NmInsulation { System = "П1", TypeName = "K-FLEX ST 10", OnDuct = true, ThicknessMm = 10, AreaM2 = 20 });
        // EI 60 selects the 60 step of the fire rating table, 0.8.
        model.Insulations.Add(new NmInsulation { System = "ДУ1", TypeName = "ВАЙРЕД МАТ 105 EI 60", OnDuct = true, AreaM2 = 10 });
        // Thickness 13 takes the 20 step, 50.
        model.Insulations.Add(new NmInsulation { System = "Т1", TypeName = "Rockwool 100", ThicknessMm = 13, LengthM = 10 });
        // Matches no complex and no own rule, so it is the single uncovered item.
        model.Insulations.Add(new NmInsulation { System = "Т1", TypeName = "Armaflex AC", ThicknessMm = 9, LengthM = 7 });
        return model;
    }

    [Fact]
    public void Glue_tape_and_coatings_follow_the_first_complex_that_takes_the_insulation()
    {
        var catalog = InsulationCatalog();
        var model = InsulationModel();

        var calc = NmEngine.Calculate(catalog, model);

        // Glue on pipes: z·L·(δ + π/4·(Dиз² − d²)/ℓ) = 0,3·100·(0,013 + π/4·(0,083² − 0,057²)/2) = 0,433 → 0,5.
        var gluePipe = Result(calc, "glue", "Т1");
        // 30·(0.013 + 0.7854·0.00364/2) = 0.4329. Rounding to 0.1 gives 0.5, not 0.4, so
        // quantities round up; tape's 124.34 → 125 agrees.
        Assert.Equal(0.3 * 100 * (0.013 + System.Math.PI / 4 * (0.083 * 0.083 - 0.057 * 0.057) / 2), gluePipe.Raw, 6);
        Assert.Equal(0.5, gluePipe.Quantity, 6);
        // The decimal separator follows the current culture, so the expected text is built the
        // same way.
        Assert.Equal($"Упаковки: 1 × {0.8.ToString(CultureInfo.CurrentCulture)} л", gluePipe.PackNote);
        var glueDuct = Result(calc, "glue", "П1");
        Assert.Equal(6.0, glueDuct.Quantity, 6);
        // 6.0 litres fills as 2·2.6 + 1·0.8 = 6.0 exactly.
        Assert.Equal($"Упаковки: 2 × {2.6.ToString(CultureInfo.CurrentCulture)} л + 1 × {0.8.ToString(CultureInfo.CurrentCulture)} л", glueDuct.PackNote);
        // Tape: k·L·(1 + π·Dиз/ℓ) = 1,1·100·(1 + π·0,083/2) = 124,34 → 125.
        Assert.Equal(125, Result(calc, "tape", "Т1").Quantity, 6);
        // The complex lower in the list gets nothing: K-FLEX took every "ST".
        Assert.DoesNotContain(calc.Results, r => r.TypeId == "st-item");
        // Coating by the EI of the type: 10 m² · 0,8.
        Assert.Equal(8.0, Result(calc, "coat", "ДУ1").Quantity, 6);
        // Own rule, thickness table in metres per litre: 10 m / 50.
        Assert.Equal(0.2, Result(calc, "own", "Т1").Quantity, 6);

        var uncovered = Assert.Single(NmEngine.Uncovered(catalog, model));
        Assert.Equal("Armaflex AC", uncovered.TypeName);
        Assert.Equal(7, uncovered.LengthM, 6);

        // Catch asks what a rule would match. Both K-FLEX items match the "ST" rule, but they are
        // reported as taken by the earlier K-FLEX complex.
        var caught = NmEngine.Catch(catalog, model, catalog.FindComplex("st").Rule);
        Assert.Equal(2, caught.Count);
        Assert.All(caught, c => Assert.Equal("K-FLEX", c.TakenBy));

        // A disabled complex passes its insulation on to the next one.
        catalog.FindComplex("kf").Enabled = false;
        // With K-FLEX disabled, the ST complex takes the pipe's 100 m, counted by length with
        // factor 1.
        var after = NmEngine.Calculate(catalog, model);
        Assert.DoesNotContain(after.Results, r => r.TypeId == "glue");
        Assert.Equal(100, Result(after, "st-item", "Т1").Quantity, 6);
    }

    [Fact]
    public void Missing_fire_rating_or_empty_table_is_reported_as_a_problem()
    {
        var catalog = InsulationCatalog();
        var model = new NmModel();
        // The name carries no EI, so the coat type has no rating to read.
        model.Insulations.Add(new NmInsulation { System = "ДУ2", TypeName = "ВАЙРЕД МАТ 105", OnDuct = true, AreaM2 = 5 });
        // An empty table leaves the "own" type no rate for any thickness.
        catalog.FindType("own").ThicknessTable.Clear();
        model.Insulations.Add(new NmInsulation { System = "Т1", TypeName = "Rockwool 50", ThicknessMm = 13, LengthM = 10 });

        var calc = NmEngine.Calculate(catalog, model);

        // Both items fail, so the run produces only problems and no result.
        Assert.Empty(calc.Results);
        Assert.Contains(calc.Problems, p => p.TypeId == "coat" && p.System == "ДУ2" && p.Text.Contains("EI"));
        Assert.Contains(calc.Problems, p => p.TypeId == "own" && p.Text.Contains("толщине"));
    }

    [Fact]
    public void The_plan_marks_new_changed_same_and_delete_and_leaves_other_systems_and_manual_rows()
    {
        var catalog = new NmCatalog();
        catalog.Types.Add(new NmType { Id = "a", Name = "A" });
        catalog.Types.Add(new NmType { Id = "b", Name = "B" });
        var calc = new NmCalculation();
        calc.Results.Add(new NmResult { TypeId = "a", System = "Т1", Quantity = 5 });
        calc.Results.Add(new NmResult { TypeId = "a", System = "Т2", Quantity = 3 });
        calc.Results.Add(new NmResult { TypeId = "b", System = "Т1", Quantity = 1 });
        var placed = new[]
        {
            new NmPlaced { ElementId = 1, TypeId = "a", System = "Т1", Name = "A", Quantity = 5 },
            new NmPlaced { ElementId = 2, TypeId = "a", System = "Т2", Name = "A", Quantity = 2 },
            new NmPlaced { ElementId = 3, TypeId = "gone", System = "Т1", Name = "C", Quantity = 9 },
            new NmPlaced { ElementId = 4, TypeId = "a", System = "Т3", Name = "A", Quantity = 9 },
            new NmPlaced { ElementId = 5, Source = NmSource.Manual, TypeId = "a", System = "Т1", Name = "A", Quantity = 1 },
        };

        // Only Т1 and Т2 are planned. Placed row 4 in Т3 and the manual row 5 must produce no row,
        // leaving four.
        var rows = NmPlanner.Plan(calc, placed, catalog, new HashSet<string> { "Т1", "Т2" });

        Assert.Equal(4, rows.Count);
        // Same type, system and quantity, 5.
        Assert.Equal(NmChange.Same, Assert.Single(rows, r => r.Placed?.ElementId == 1).Change);
        // Quantity 2 placed against 3 calculated.
        Assert.Equal(NmChange.Changed, Assert.Single(rows, r => r.Placed?.ElementId == 2).Change);
        // Type "gone" has no result in a planned system, so its row is to be deleted.
        Assert.Equal(NmChange.Delete, Assert.Single(rows, r => r.Placed?.ElementId == 3).Change);
        // "b" in Т1 has nothing placed, so it is new.
        Assert.Equal(NmChange.New, Assert.Single(rows, r => r.TypeId == "b").Change);
    }

    [Fact]
    public void A_legacy_config_migrates_into_a_catalog_and_other_json_does_not()
    {
        // Legacy form: flat Types with old method names, fixture steps out of order, and two
        // exceptions, one using Greater.
        const string legacy = """
        {
          "SystemNameParameter": "ADSK_Система_Имя",
          "Exceptions": [
            { "Parameter": "Тип", "Comparison": "Contains", "Value": "PP-R" },
            { "Parameter": "Диаметр", "Comparison": "Greater", "Value": "200" }
          ],
          "Types": [
            { "Name": "Крепления труб", "Unit": "кг", "Method": "FixturesForPipes", "IsEnabled": true,
              "PipeFixtures": [ { "DiameterUpTo": 50, "MassInsulated": 1.0, "MassUninsulated": 0.2 },
                                { "DiameterUpTo": 15, "MassInsulated": 0.5, "MassUninsulated": 0.1 } ] },
            { "Name": "Краска", "Unit": "кг", "Method": "PaintForPipes", "IsEnabled": false, "PaintCoefficient": 0.15 },
            { "Name": "Клей", "Unit": "л", "Method": "EqualInsulation", "IsEnabled": true, "EqualInsulationType": "K-FLEX 13" }
          ]
        }
        """;

        var outcome = NmMigration.FromLegacyJson(legacy);

        Assert.NotNull(outcome);
        // Normalize is expected to sort the fixture steps ascending, since the JSON lists 50
        // before 15.
        var catalog = outcome.Catalog.Normalize();
        Assert.Equal("ADSK_Система_Имя", catalog.SystemParameter);
        Assert.Equal(3, catalog.Types.Count);
        var fix = catalog.Types[0];
        Assert.Equal(NmMethod.PipeFixtures, fix.Method);
        Assert.Equal(new[] { 15d, 50d }, fix.PipeFixtures.Select(s => s.DiameterUpToMm));
        Assert.Equal(0.1, fix.PipeFixtures[0].MassBare);
        var exclusion = Assert.Single(fix.Exclusions);
        Assert.Equal(("Тип", NmOp.Contains, "PP-R"), (exclusion.Parameter, exclusion.Op, exclusion.Value));
        // The Greater exception on "Диаметр" is not carried over as an exclusion; the note reports
        // it instead.
        Assert.Contains("Диаметр", outcome.Note);
        Assert.False(catalog.Types[1].Enabled);
        Assert.Equal(0.15, catalog.Types[1].PaintRate);
        var glue = catalog.Types[2];
        Assert.Equal(NmMethod.ByInsulation, glue.Method);
        // EqualInsulation becomes ByInsulation with an own rule holding the single type-name
        // value.
        Assert.Equal("K-FLEX 13", Assert.Single(glue.OwnRule.Conditions).Value);
        // The migrated catalogue is complete: normalizing adds no default complexes.
        Assert.Empty(catalog.Complexes);

        // A current-format catalogue and text that is not JSON both give null, which tells a
        // caller the input is not a legacy config.
        Assert.Null(NmMigration.FromLegacyJson(System.Text.Json.JsonSerializer.Serialize(NmDefaults.Create())));
        Assert.Null(NmMigration.FromLegacyJson("not json"));
    }

    [Fact]
    public void An_imported_catalog_whose_paint_type_keeps_a_rule_with_null_conditions_still_lists_the_insulation_parameters()
    {
        var catalog = NmDefaults.Create().Normalize();
        // Conditions are set to null after normalizing, so the serialized file carries a null
        // list.
        catalog.Types.First(t => t.Method == NmMethod.Paint).OwnRule = new NmRule { Conditions = null };
        string path = Path.GetTempFileName();
        File.WriteAllText(path, NmStore.Serialize(catalog));

        // The out value is discarded; only the imported catalogue is checked.
        var imported = NmStore.Import(path, out _);

        // The null conditions must not change the list of insulation parameters after import.
        Assert.Equal(NmDefaults.Create().Normalize().InsulationParameters(), imported.InsulationParameters());
        File.Delete(path);
    }
}
