/*
 * Tests the specification rules: building names from prefix-parameter-suffix rows, calculating
 * quantities with reserve, rounding and factor, the base length of insulation on an elbow,
 * choosing stock piece lengths under three modes, and the planner's per-element status.
 */
using LorroFen.Core.Specification;

namespace LorroFen.Tests.Core;

public class SpecificationRulesTests
{
    [Fact]
    public void NameBuilder_DropsMissingValuesWithTheirAffixes_AndReportsEachOnce()
    {
        // Both Диаметр rows are dropped together with their affixes and reported once. " сталь "
        // is trimmed, and the whitespace affixes around 3,5 leave a single space, giving "Труба
        // сталь 3,5".
        var rows = new[] { new NameRow("Труба ", "Материал"), new NameRow(" Ø", "Диаметр", " мм"), new NameRow(" x", "Диаметр"), new NameRow("  ", "Стенка", "  ") };
        var values = new Dictionary<string, string> { ["Материал"] = " сталь ", ["Стенка"] = "3,5" };

        var result = NameBuilder.Build(rows, r => values.GetValueOrDefault(r.Parameter));

        Assert.Equal("Труба сталь 3,5", result.Value);
        Assert.Equal(["Диаметр"], result.Skipped);
    }

    [Fact]
    public void Quantity_AppliesReserveThenRounding_AndFailsWithoutItsInput()
    {
        var refs = new SpecReferences();
        var pipe = new ElementSnapshot { LengthM = 2.004 };
        pipe.Numbers["Масса"] = new NumericValue(1.5, "кг");

        // 2.004 m plus 10% reserve is 2.2044 m, which rounds to the 0.1 step as 2.2 m.
        var length = QuantityCalculator.Calculate(new QuantityRule { Method = QuantityMethod.Length, ReservePercent = 10, Rounding = 0.1 }, pipe, refs);
        // The parameter is found despite the case difference ("масса" for "Масса"). 1.5 × 2 gives
        // 3.0, and the unit comes from the stored value.
        var mass = QuantityCalculator.Calculate(new QuantityRule { Method = QuantityMethod.Parameter, Parameter = "масса", Factor = 2 }, pipe, refs);
        // A missing parameter gives no value and a problem message that names it. An element with
        // no length also reports a problem.
        var missing = QuantityCalculator.Calculate(new QuantityRule { Method = QuantityMethod.Parameter, Parameter = "Объём" }, pipe, refs);
        var noLength = QuantityCalculator.Calculate(new QuantityRule { Method = QuantityMethod.Length }, new ElementSnapshot(), refs);

        Assert.Equal((2.2, "м"), (length.Value!.Value, length.Unit));
        Assert.Equal((3.0, "кг"), (mass.Value!.Value, mass.Unit));
        Assert.Null(missing.Value);
        Assert.Contains("Объём", missing.Problem);
        Assert.NotNull(noLength.Problem);
    }

    [Fact]
    public void FittingInsulation_CoversTheOuterCornerOfAnElbow()
    {
        var elbow = new ElementSnapshot
        {
            Category = SpecCategory.PipeInsulation, HostIsFitting = true, HostFittingKind = FittingKind.Elbow,
            HostAxisLengthM = 0.3, HostOuterDiameterMm = 100, InsulationThicknessMm = 25, HostAngleDegrees = 90,
        };

        // The expected 0.45 m is the 0.3 m axis plus 0.15 m, which equals the insulated diameter
        // 100 + 2 × 25 = 150 mm.
        Assert.Equal(0.45, QuantityCalculator.BaseLength(elbow, new SpecReferences())!.Value, 9);
    }

    [Fact]
    public void PiecePlanner_LeastWasteCoversWithTheSmallestSum_LeastJointsWithTheFewestPieces()
    {
        double[] lengths = [6000, 4000];

        // 8000 is covered exactly by 2 × 4000, with zero waste. Least joints also needs two
        // pieces. 2600 in single-length mode takes one 3000 piece. A zero length gives null.
        var waste = PieceLengthPlanner.Plan(8000, lengths, PieceMode.LeastWaste);
        var joints = PieceLengthPlanner.Plan(8000, lengths, PieceMode.LeastJoints);
        var single = PieceLengthPlanner.Plan(2600, [3000, 1000], PieceMode.SingleLength);

        Assert.Equal((0.0, 2), (waste.WasteMm, waste.Parts.Single().Count));
        Assert.Equal(4000, waste.Parts.Single().LengthMm);
        Assert.Equal(2, joints.Count);
        Assert.Equal((3000.0, 1), (single.Parts.Single().LengthMm, single.Count));
        Assert.Null(PieceLengthPlanner.Plan(0, lengths, PieceMode.LeastWaste));
    }

    [Fact]
    public void Planner_MarksChangeSameAndProblem_AndNamesInsulationAfterItsHost()
    {
        var settings = new SpecSettings();
        var pipes = settings.GetOrAdd(SpecCategory.Pipe);
        pipes.Rule.Name.Rows = [new NameRow("Труба ", "Тип")];
        pipes.Rule.Quantity = new QuantityRule { Method = QuantityMethod.Length, Rounding = 0.1 };
        var insulation = settings.GetOrAdd(SpecCategory.PipeInsulation);
        insulation.Rule.Name.Rows = [NameRow.Calc("Изоляция для ", ComputedValues.HostName)];
        insulation.Rule.Quantity.Fill = false;

        var changed = Pipe(1, "ПЭ", 2.0, currentName: "старое", currentQuantity: 2.0);
        var same = Pipe(2, "ПЭ", 1.0, currentName: "Труба ПЭ", currentQuantity: 1.0);
        var locked = Pipe(3, "ПЭ", 1.0, currentName: null, currentQuantity: null);
        locked.NameWritable = false;
        var cover = new ElementSnapshot { Id = 4, Category = SpecCategory.PipeInsulation, HostId = 1, HostName = "было" };

        // The plans follow the input order. The insulation cover takes its host's new name "Труба
        // ПЭ" rather than its stored "было". The changed pipe differs in name, the same pipe
        // matches in both name and quantity, and the locked pipe is a problem because its name
        // cannot be written.
        var plans = SpecPlanner.Plan(settings, [cover, changed, same, locked]);

        Assert.Equal([PlanStatus.Change, PlanStatus.Change, PlanStatus.Same, PlanStatus.Problem], plans.Select(p => p.Status));
        Assert.Equal("Изоляция для Труба ПЭ", plans[0].NewName);
    }

    /// <summary>
    /// The Тип value feeds the name row "Труба " + Тип set up in the planner test.
    /// </summary>
    private static ElementSnapshot Pipe(long id, string type, double length, string currentName, double? currentQuantity)
    {
        var e = new ElementSnapshot { Id = id, Category = SpecCategory.Pipe, LengthM = length, CurrentName = currentName, CurrentQuantity = currentQuantity };
        e.Values["Тип"] = type;
        return e;
    }
}
