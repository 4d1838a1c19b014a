/*
 * Checks HeatLossCalculator and HeatGainCalculator on hand-built SpaceData with no Revit document.
 * Results are lists of components tagged by Category, so each test filters or sums components to
 * check one part of the loss or gain, along with the totals that add them. Switches on
 * HeatLossInput turn the basement split, ground-floor zones, thermal bridges and surcharge factors
 * on or off.
 */
using LorroFen.Core.HeatLoss;
using LorroFen.Models.HeatLoss;

namespace LorroFen.Tests.HeatLoss;

public class HeatLossCalculationTests
{
    /// <summary>
    /// An external wall 3 m tall of the given width, with area width·3 and type НС-1.
    /// </summary>
    private static BoundaryData Wall(Orientation o, double width, double r0) => new()
    {
        Type = BoundaryType.Wall, TypeName = "НС-1", Orientation = o, IsExternal = true,
        Width = width, Height = 3, Area = width * 3, R0 = r0,
    };

    [Fact]
    public void SpaceLoss_SplitsTheBasementWall_ZonesTheGroundFloor_AddsBetaInfiltrationAndManualAddition()
    {
        var north = Wall(Orientation.N, 5, 2.5);
        // A face from −1 to 2 m puts 1 m of the 5 m wide wall below ground (5 m²) and 2 m above
        // (10 m²).
        north.FaceZMin = -1;
        north.FaceZMax = 2;
        // The window is an insert of the wall, and its computed loss is stored back on it as
        // CalculatedHeatLoss.
        north.Inserts.Add(new BoundaryData { Type = BoundaryType.Window, Orientation = Orientation.N, IsExternal = true, Area = 2, R0 = 0.5 });
        var east = Wall(Orientation.E, 4, 2.5);
        var floor = new BoundaryData { Type = BoundaryType.Floor, IsExternal = true, Area = 20, R0 = 3, FaceZMin = -1, FaceZMax = -1 };
        // This wall is not external, so no Wall component comes from it.
        var inner = new BoundaryData { Type = BoundaryType.Wall, Area = 9, R0 = 1 };
        var space = new SpaceData
        {
            RevitId = 5, Number = "001", Name = "Техпомещение", Area = 20, Volume = 60, AirVolume = 100,
            TempWinter = 20, AdditionalHeatLoss = 50, Boundaries = { north, east, floor, inner },
        };
        // TGroundC 5 gives the below-ground ΔT of 20 − 5 = 15.
        var input = new HeatLossInput { TExt = -26, TGroundC = 5, EnableBasementSplit = true, EnableGroundFloor = true };

        var result = new HeatLossCalculator().Calculate(space, input);

        double Q(string category) => result.Components.Where(c => c.Category == category).Sum(c => c.Q);
        // Corner room (north and east walls): β = 0.1 north + 0.05 corner; 10 m² above ground at ΔT 46,
        // 5 m² below at ΔT 15.
        Assert.Equal(10 / 2.5 * 46 * 1.15, Q("BasementAbove"), 6);
        Assert.Equal(5 / 2.5 * 15 * 1.15, Q("BasementBelow"), 6);
        Assert.Equal(2 / 0.5 * 46 * 1.15, Q("Window"), 6);
        Assert.Equal(2 / 0.5 * 46 * 1.15, north.Inserts[0].CalculatedHeatLoss, 6);
        // East: β 0.05 + corner 0.05.
        Assert.Equal(12 / 2.5 * 46 * 1.10, Q("Wall"), 6);
        // External wall length 9 m: zone I 18 m², zone II the remaining 2 m².
        Assert.Equal(new[] { 18.0, 2.0 }, result.Components.Where(c => c.Category == "FloorZone").Select(c => c.Area));
        // Floor zones use the full ΔT of 46, not the ground temperature.
        Assert.Equal(18 / 2.1 * 46 + 2 / 4.3 * 46, Q("FloorZone"), 6);
        // Infiltration is 0.28·AirVolume 100·1.2·1.005·ΔT 46.
        Assert.Equal(0.28 * 100 * 1.2 * 1.005 * 46, result.HeatLossInfiltration, 6);
        // The manual 50 W is added to walls and infiltration, and since the components sum to the
        // total it is among them too.
        Assert.Equal(result.HeatLossWalls + result.HeatLossInfiltration + 50, result.TotalHeatLoss, 6);
        Assert.Equal(result.Components.Sum(c => c.Q), result.TotalHeatLoss, 6);
    }

    [Fact]
    public void ThermalBridges_WallFloorCornerParapet_AndNoSplitWhenGroundIsOutsideTheWall()
    {
        var space = new SpaceData
        {
            Area = 10, Volume = 30, SkipInfiltration = true, AirVolume = 100,
            Boundaries =
            {
                Wall(Orientation.S, 5, 2.0), Wall(Orientation.W, 2, 2.0),
                new BoundaryData { Type = BoundaryType.Floor, Area = 10, R0 = 3 },
                new BoundaryData { Type = BoundaryType.Roof, IsExternal = true, Area = 10, R0 = 5 },
            },
        };
        // The wall face from 1 to 4 m lies above ground, so no basement split happens even though
        // the switch is on.
        space.Boundaries[0].FaceZMin = 1;
        space.Boundaries[0].FaceZMax = 4;
        // With orientation and corner factors off, the bridges show plain ψ·L·ΔT at ΔT 40.
        var input = new HeatLossInput { TExt = -20, EnableThermalBridges = true, EnableBasementSplit = true, EnableOrientationBeta = false, EnableCornerAddition = false };

        var result = new HeatLossCalculator().Calculate(space, input);

        var bridges = result.Components.Where(c => c.Category == "ThermalBridge").ToList();
        // ψ·L·ΔT: wall-floor 0.4·7·40, corner 0.1·(2×3)·40, parapet 0.4·7·40.
        Assert.Equal(new[] { 112.0, 24.0, 112.0 }, bridges.Select(b => Math.Round(b.Q, 6)));
        Assert.DoesNotContain(result.Components, c => c.Category.StartsWith("Basement"));
        // SkipInfiltration gives zero infiltration despite the AirVolume of 100.
        Assert.Equal(0.0, result.HeatLossInfiltration);
    }

    [Fact]
    public void SpaceGain_PeopleByProfile_SolarOnlyThroughOutdoorWindowsWithAKnownOrientation()
    {
        var wall = Wall(Orientation.S, 5, 2);
        wall.Inserts.Add(new BoundaryData { Type = BoundaryType.Window, Orientation = Orientation.S, IsExternal = true, Area = 2 });
        wall.Inserts.Add(new BoundaryData { Type = BoundaryType.Window, Orientation = Orientation.None, IsExternal = true, Area = 3 });
        wall.Inserts.Add(new BoundaryData { Type = BoundaryType.Door, Orientation = Orientation.S, IsExternal = true, Area = 2 });
        var space = new SpaceData { Area = 50, LightingPower = 300, EquipmentPower = 200, TempSummer = 24, Boundaries = { wall } };
        // People: 50 m²·0.1·100 W = 500 W.
        var input = new HeatGainInput { UsageProfile = new UsageProfile { PeoplePerM2 = 0.1, WattsPerPerson = 100 } };

        var result = new HeatGainCalculator().Calculate(space, input);

        Assert.Equal(500, result.QPeople, 6);
        // Only the 2 m² south window counts; the window with no orientation and the door add no
        // solar gain.
        Assert.Equal(2 * 360 * 0.6 * 0.8, result.QSolar, 6);
        Assert.Equal(500 + 300 + 200 + result.QSolar, result.Total, 6);
        Assert.Equal(["GainPeople", "GainLighting", "GainEquipment", "GainSolar"], result.Components.Select(c => c.Category));

        // Outside summer 22 is below the space's 24, and the solar gain drops to 0.
        input.TExtSummerC = 22;
        Assert.Equal(0.0, new HeatGainCalculator().Calculate(space, input).QSolar);
    }
}
