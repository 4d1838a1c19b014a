/*
 * Checks the heat balance core on hand-built rooms with no Revit document. RoomHeatLossCalculator
 * computes winter losses by surface, infiltration and thermal bridges, and SurchargeCalculator
 * supplies the add-on factors. HeatGainCalculator computes summer gains, ResistanceResolver
 * decides the order in which R is found, and BuildingMetricsCalculator produces building totals.
 * Inputs come from HeatBalanceDefaults with single switches changed, and expected numbers are
 * traced from areas, resistances and the default temperatures. Warnings go to a DiagnosticsLog,
 * which the tests check by element id to show which surfaces were flagged.
 */
using LorroFen.Core.HeatBalance.Calculations;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Core.HeatBalance.Reference;
using LorroFen.Core.HeatBalance.Resistance;

namespace LorroFen.Tests.HeatBalance;

public class HeatBalanceCalculationTests
{
    /// <summary>
    /// Builds a surface whose name joins kind and id; r is in m²·K/W and may be null for a surface
    /// with no known resistance.
    /// </summary>
    private static EnvelopeSurface Surface(long id, EnvelopeKind kind, Adjacency adjacency, CardinalDirection direction,
        double area, double? r) => new()
    {
        ElementId = id, ElementName = kind + " " + id, Kind = kind, Adjacency = adjacency,
        Direction = direction, AreaM2 = area, ResistanceM2KW = r,
    };

    /// <summary>
    /// A corner office with an outdoor north wall, an outdoor south window, a wall to a heated
    /// room, an outdoor roof and one 3 m building-corner bridge; the tests trace their expected
    /// watts from these areas and resistances.
    /// </summary>
    private static RoomData OfficeRoom() => new()
    {
        ElementId = 1, Number = "101", Name = "Офис", Usage = RoomUsage.Office,
        AreaM2 = 20, VolumeM3 = 60, HeightM = 3, IsCorner = true,
        Surfaces =
        {
            Surface(10, EnvelopeKind.Wall, Adjacency.Outdoor, CardinalDirection.North, 10, 2.5),
            Surface(11, EnvelopeKind.Window, Adjacency.Outdoor, CardinalDirection.South, 2, 0.5),
            Surface(12, EnvelopeKind.Wall, Adjacency.AdjacentHeated, CardinalDirection.None, 8, 1.0),
            Surface(13, EnvelopeKind.Roof, Adjacency.Outdoor, CardinalDirection.None, 20, 4.0),
        },
        ThermalBridges = { new ThermalBridge { TypeKey = ThermalBridgeKeys.BuildingCorner, LengthM = 3 } },
    };

    [Fact]
    public void WinterLoss_BySurface_WithOrientationCornerWindSurcharges_InfiltrationAndBridges()
    {
        var input = HeatBalanceDefaults.CreateHeatLossInput(); // 20 °C inside, −26 °C outside
        input.ApplyWindSurcharge = true;
        input.WindSpeedMps = 6;          // above 5 m/s: +0.05
        input.ApplyThermalBridges = true; // corner ψ 0.10
        var log = new DiagnosticsLog();

        var result = RoomHeatLossCalculator.Calculate(OfficeRoom(), input, log);

        // The wall next to a heated room gives no row.
        Assert.Equal(new long[] { 10, 11, 13 }, result.Surfaces.Select(s => s.Surface.ElementId));
        // North wall: 10/2.5·46 = 184 W, +0.10 north +0.05 corner +0.05 wind.
        Assert.Equal(220.8, result.Surfaces[0].TotalWatts, 6);
        // South window: no orientation surcharge, corner and wind only.
        Assert.Equal(202.4, result.Surfaces[1].TotalWatts, 6);
        // Roof has no direction, so no surcharge at all.
        Assert.Equal(230.0, result.Surfaces[2].TotalWatts, 6);
        Assert.Equal(555.5, result.InfiltrationWatts, 1);
        // Bridge loss ψ·L·ΔT = 0.10·3·46 = 13.8 W, with no surcharge factor applied to it.
        Assert.Equal(13.8, result.ThermalBridgeWatts, 6);
        // The room total is the sum of the three surface rows, infiltration and bridges.
        Assert.Equal(220.8 + 202.4 + 230.0 + result.InfiltrationWatts + 13.8, result.TotalWatts, 6);
        Assert.Empty(log.Entries);
    }

    [Fact]
    public void Surcharges_UpperWindBandReplacesTheBase_HeightIsCapped_CornerOnlyWhenSwitchedOn()
    {
        var input = HeatBalanceDefaults.CreateHeatLossInput();
        input.ApplyWindSurcharge = true;
        input.WindSpeedMps = 12;
        // At 12 m/s the upper band gives 0.10 in place of the 0.05 used at 6 m/s; the two are not
        // added.
        Assert.Equal(0.10, SurchargeCalculator.Wind(input), 9);
        // Height 20 reaches the 0.15 cap, while height 5 gives 0.02.
        Assert.Equal(0.15, SurchargeCalculator.Height(20, input), 9);
        Assert.Equal(0.02, SurchargeCalculator.Height(5, input), 9);
        // With corner surcharges switched off, a corner room gets 0 even though the flag passed is
        // true.
        input.ApplyCornerSurcharge = false;
        Assert.Equal(0.0, SurchargeCalculator.Corner(true, input));
    }

    [Fact]
    public void BasementWall_IsSplitAtGroundLevel_GroundFloorGoesByZones_MissingRIsWarned()
    {
        var input = HeatBalanceDefaults.CreateHeatLossInput(); // ground 0 m, 5 °C
        var wall = Surface(20, EnvelopeKind.GroundWall, Adjacency.Ground, CardinalDirection.North, 12, 2.0);
        // Elevations −2 to 1 around ground level 0 put one third of the 12 m² (4 m²) above ground
        // and two thirds (8 m²) below.
        wall.BottomElevationM = -2;
        wall.TopElevationM = 1;
        // R 0 on the ground floor leads to the zone resistances being used and a warning for
        // element 21.
        var floor = Surface(21, EnvelopeKind.GroundFloor, Adjacency.Ground, CardinalDirection.None, 36, 0.0);
        // A door with null R yields 0 W and a warning for element 22.
        var door = Surface(22, EnvelopeKind.Door, Adjacency.Outdoor, CardinalDirection.None, 2, null);
        var room = new RoomData { Name = "Подвал", AreaM2 = 36, ExteriorPerimeterM = 6, Surfaces = { wall, floor, door } };
        var log = new DiagnosticsLog();

        var result = RoomHeatLossCalculator.Calculate(room, input, log);

        // 4 m² above ground at ΔT 46, 8 m² below at ΔT 15, R 2.
        Assert.Equal(4 / 2.0 * 46 + 8 / 2.0 * 15, result.Surfaces[0].TotalWatts, 6);
        // Zones: I = 6·2 = 12 m² (R 2.1), II = 12 m² (R 4.3), III = 12 m² (R 8.6), ΔT 15.
        Assert.Equal((12 / 2.1 + 12 / 4.3 + 12 / 8.6) * 15, result.Surfaces[1].TotalWatts, 6);
        Assert.Equal(0.0, result.Surfaces[2].TotalWatts);
        // Only the floor and the door warn; the basement wall with R 2 adds no warning.
        Assert.Equal(new long?[] { 21, 22 }, log.Entries.Where(e => e.Level == DiagnosticLevel.Warning).Select(e => e.ElementId));
    }

    [Fact]
    public void SummerGain_PeopleByDensity_LightingEquipment_SolarByOrientation()
    {
        var input = HeatBalanceDefaults.CreateHeatGainInput();
        var room = OfficeRoom();
        room.EquipmentPowerW = 500;
        // A curtain wall with no direction gets no solar gain and produces the single log entry
        // checked below.
        room.Surfaces.Add(Surface(14, EnvelopeKind.CurtainWall, Adjacency.Outdoor, CardinalDirection.None, 5, 0.6));
        // Only this glazing area, not the window's full 2 m², enters the solar gain.
        room.Surfaces[1].GlazingAreaM2 = 1.5;
        var log = new DiagnosticsLog();

        var result = HeatGainCalculator.Calculate(room, input, log);
        double Watts(HeatGainComponentKind kind) => result.Components.Single(c => c.Kind == kind).Watts;

        Assert.Equal(4 * 100.0, Watts(HeatGainComponentKind.People));   // ceil(20/6) people × 100 W
        // Lighting is 20 m²·10 W/m²·0.9 = 180 W; equipment is 500·0.8 = 400 W.
        Assert.Equal(20 * 10 * 0.9, Watts(HeatGainComponentKind.Lighting), 9);
        Assert.Equal(500 * 0.8, Watts(HeatGainComponentKind.Equipment), 9);
        // South window glass 1.5 m² × 360 W/m² × 0.6 × 0.8; the curtain wall has no direction.
        Assert.Equal(1.5 * 360 * 0.6 * 0.8, Watts(HeatGainComponentKind.SolarThroughGlazing), 9);
        Assert.Equal(result.Components.Sum(c => c.Watts), result.TotalWatts, 9);
        Assert.Equal(14, Assert.Single(log.Entries).ElementId);
    }

    /// <summary>
    /// Supplies one element's thermal inputs to the resolver; the type name defaults to the one
    /// name the catalogue below knows.
    /// </summary>
    private sealed class ThermalData : IElementThermalData
    {
        public string TypeName { get; init; } = "Стена 1";
        public double? ExplicitResistanceM2KW { get; init; }
        public IReadOnlyList<MaterialLayer> Layers { get; init; }
        public double? SharedParameterResistanceM2KW { get; init; }
    }

    /// <summary>
    /// Always writes 2.8 but returns true only for Стена 1, so any other type name falls through to
    /// the default value.
    /// </summary>
    private sealed class Catalog : ITypeResistanceCatalog
    {
        public bool TryGetResistance(string typeName, out double r)
        {
            r = 2.8;
            return typeName == "Стена 1";
        }
    }

    [Fact]
    public void Resistance_IsResolved_ExplicitThenLayersThenSharedThenCatalogueThenDefault()
    {
        var resolver = new ResistanceResolver(new ResistanceResolverOptions(), new Catalog());
        var log = new DiagnosticsLog();
        var layers = new[]
        {
            new MaterialLayer { MaterialName = "Кирпич", ThicknessM = 0.38, ConductivityWmK = 0.76 },
            new MaterialLayer { MaterialName = "Утеплитель", ThicknessM = 0.1, ConductivityWmK = 0.04 },
        };
        // A layer with no conductivity cannot be summed, so the resolver falls back past the
        // layers and logs it.
        var noLambda = new[] { new MaterialLayer { MaterialName = "Бетон", ThicknessM = 0.2 } };

        ResistanceResult R(ThermalData d) => resolver.Resolve(d, EnvelopeKind.Wall, log, 7);

        // An explicit value wins even when layers and a shared parameter are also present.
        var r1 = R(new ThermalData { ExplicitResistanceM2KW = 3.2, Layers = layers, SharedParameterResistanceM2KW = 3.0 });
        Assert.Equal((3.2, ResistanceSource.ExplicitParameter), (r1.ValueM2KW, r1.Source));
        var r2 = R(new ThermalData { Layers = layers, SharedParameterResistanceM2KW = 3.0 });
        Assert.Equal(ResistanceSource.LayerCalculation, r2.Source);
        // Layer sum 0.38/0.76 = 0.5 plus 0.1/0.04 = 2.5, with surface films of 1/8.7 inside and
        // 1/23 outside.
        Assert.Equal(1 / 8.7 + 0.5 + 2.5 + 1 / 23.0, r2.ValueM2KW, 9);
        var r3 = R(new ThermalData { Layers = noLambda, SharedParameterResistanceM2KW = 3.0 });
        Assert.Equal((3.0, ResistanceSource.SharedParameter), (r3.ValueM2KW, r3.Source));
        // An explicit 0 is not taken as a value; with no layers or shared value, the catalogue's
        // 2.8 for Стена 1 is used.
        var r4 = R(new ThermalData { ExplicitResistanceM2KW = 0 });
        Assert.Equal((2.8, ResistanceSource.UserCatalog), (r4.ValueM2KW, r4.Source));
        // An unknown type name with no other data ends at the default of 3.0 from the default
        // options.
        var r5 = R(new ThermalData { TypeName = "Другая" });
        Assert.Equal((3.0, ResistanceSource.DefaultValue), (r5.ValueM2KW, r5.Source));
        // The layer without conductivity is reported once.
        Assert.Equal(7, Assert.Single(log.Entries).ElementId);
    }

    [Fact]
    public void BuildingTotals_SumRoomsByKind_LeaveFailedRoomsOut()
    {
        var input = HeatBalanceDefaults.CreateHeatLossInput();
        var log = new DiagnosticsLog();
        var ok = RoomHeatLossCalculator.Calculate(OfficeRoom(), input, log);
        // A failed room with its own area and volume; the per-area and per-volume figures below
        // show it is left out.
        var failed = new RoomHeatLossResult { Room = new RoomData { AreaM2 = 50, VolumeM3 = 150 }, Failed = true };

        var building = BuildingMetricsCalculator.AggregateHeatLoss([ok, failed], input);

        Assert.Equal(1, building.FailedRoomCount);
        Assert.Equal(ok.TotalWatts, building.TotalWatts, 9);
        // Only the north wall counts under Wall, since the wall to the heated room yields no
        // surface row.
        Assert.Equal(ok.Surfaces[0].TotalWatts, building.EnvelopeWattsByKind[EnvelopeKind.Wall], 9);
        Assert.Equal(ok.TotalWatts / 20, building.WattsPerM2, 9);
        // W/(m³·K) divides by the ok room's 60 m³ and the ΔT of 46.
        Assert.Equal(ok.TotalWatts / (60 * 46), building.WattsPerM3K, 9);

        var gain = HeatGainCalculator.Calculate(OfficeRoom(), HeatBalanceDefaults.CreateHeatGainInput(), log);
        // Gains follow the same rule: the failed room adds nothing to the total and is only
        // counted.
        var gains = BuildingMetricsCalculator.AggregateHeatGain([gain, new RoomHeatGainResult { Room = new RoomData(), Failed = true }]);
        Assert.Equal(gain.TotalWatts, gains.TotalWatts, 9);
        Assert.Equal(1, gains.FailedRoomCount);
    }
}
