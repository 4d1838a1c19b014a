/*
 * Runs HeatLossViewModel against an in-memory Revit document built from a rectangle of walls, one
 * hosted opening and a space. The view model comes from TestHost, and Run is called directly
 * rather than through the external event. Initialize reads the document into R0Items, one entry
 * per element type, which the tests can edit before the run. Run fills Results with components and
 * writes the total to the space's heat-loss parameter. Model sizes are in feet, so expected areas
 * multiply by m2.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LorroFen.Core.HeatLoss;
using LorroFen.Services.HeatLoss;
using LorroFen.ViewModels.HeatLoss;

namespace LorroFen.Tests.HeatLoss;

public class HeatLossViewModelTests
{
    [Fact]
    public void Calculate_SpaceBoundedByWallsWithAWindow_UsesTheR0TableAndWritesTheResult()
    {
        var doc = new Document { Title = "HeatLossTest-" + Guid.NewGuid() };
        Autodesk.Revit.DB.Mechanical.Space space = null;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            var level = Level.Create(doc, 0);
            var p = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            var walls = Enumerable.Range(0, 4).Select(i => Wall.Create(doc, Line.CreateBound(p[i], p[(i + 1) % 4]), level.Id)).ToList();
            var symbol = FamilySymbol.Make(doc, "Окно", "ОК-1", BuiltInCategory.OST_Windows);
            symbol.Activate();
            symbol.AddParameter("Ширина", StorageType.Double, 4.0);
            symbol.AddParameter("Высота", StorageType.Double, 5.0);
            doc.Create.NewFamilyInstance(new XYZ(10, 0, 0), symbol, level, StructuralType.NonStructural).Host = walls[0];
            space = doc.Create.NewSpace(level, new UV(10, 5));
            // The space gets the heat-loss parameter so the run has a place to write its total.
            space.AddParameter(ParameterBinder.HeatLossParameter, StorageType.Double, 0.0);
            t.Commit();
        }
        var handler = new HeatLossEventHandler();
        var vm = TestHost.Get<HeatLossViewModel>();
        vm.Initialize(doc, handler, ExternalEvent.Create(handler));
        // Every window type gets R0 0.5 and every other type 2.5.
        foreach (var item in vm.R0Items) item.R0Value = item.Category == "Окна" ? 0.5 : 2.5;
        // Excludes the one type whose name starts with Wall 4.
        vm.R0Items.Single(i => i.TypeName.StartsWith("Wall 4")).IsIncluded = false;

        // The handler's error path shows a WPF dialog, so the test runs the queued work itself.
        vm.Run(doc);

        var result = Assert.Single(vm.Results);
        const double m2 = 0.3048 * 0.3048;
        var window = result.Components.Single(c => c.Category == "Window");
        // South window in a corner room: β 0 + 0.05, ΔT 20 − (−26).
        Assert.Equal(20 * m2 / 0.5 * 46 * 1.05, window.Q, 6);
        // The first Wall component is the south wall, whose 200 ft² loses the window's 20 ft².
        var south = result.Components.First(c => c.Category == "Wall");
        Assert.Equal((200 - 20) * m2, south.Area, 9);
        // The excluded wall type counts with R0 0, so it adds nothing.
        Assert.Equal(0.0, result.Components.Single(c => c.Label.EndsWith("Wall 4")).Q);
        // The space's parameter holds the same total the result reports.
        Assert.Equal(result.TotalHeatLoss, space.LookupParameter(ParameterBinder.HeatLossParameter).AsDouble(), 6);
    }

    [Fact]
    public void Calculate_BasementSpaceUnderTheRoof_GetsGroundFloorZonesARoofAndItsDoor()
    {
        var doc = new Document { Title = "HeatLossTest-" + Guid.NewGuid() };
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            // A level at −1 m, given in feet.
            var level = Level.Create(doc, -1.0 / 0.3048);
            var p = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            var walls = Enumerable.Range(0, 4).Select(i => Wall.Create(doc, Line.CreateBound(p[i], p[(i + 1) % 4]), level.Id)).ToList();
            var symbol = FamilySymbol.Make(doc, "Дверь", "ДН-1", BuiltInCategory.OST_Doors);
            symbol.Activate();
            symbol.AddParameter("Ширина", StorageType.Double, 3.0);
            symbol.AddParameter("Высота", StorageType.Double, 7.0);
            doc.Create.NewFamilyInstance(new XYZ(10, 0, 0), symbol, level, StructuralType.NonStructural).Host = walls[0];
            // A roof element on the same level, named Кровля, gives the space a roof whose R0
            // comes from its R0Items entry.
            doc.AddElement(new Element { LevelId = level.Id }, BuiltInCategory.OST_Roofs).Name = "Кровля";
            doc.Create.NewSpace(level, new UV(10, 5));
            t.Commit();
        }
        var handler = new HeatLossEventHandler();
        var vm = TestHost.Get<HeatLossViewModel>();
        vm.Initialize(doc, handler, ExternalEvent.Create(handler));
        // Ground-floor zoning is switched on so the floor is split into zones.
        vm.Input.EnableGroundFloor = true;

        vm.Run(doc);

        var c = Assert.Single(vm.Results).Components;
        const double m2 = 0.3048 * 0.3048;
        // 200 ft² along 60 ft of external walls: all in the first 2 m strip.
        var zone = Assert.Single(c, x => x.Category == "FloorZone");
        Assert.Equal("Пол по грунту: Зона I", zone.Label);
        // The whole floor takes the zone I R0 of 2.1 at ΔT 46.
        Assert.Equal(200 * m2 / 2.1 * 46, zone.Q, 6);
        var roof = Assert.Single(c, x => x.Category == "Roof");
        // The roof covers the full 200 ft² at the R0 given to Кровля.
        Assert.Equal(200 * m2 / vm.R0Items.Single(i => i.TypeName == "Кровля").R0Value * 46, roof.Q, 6);
        var door = Assert.Single(c, x => x.Category == "Door");
        Assert.Equal(21 * m2, door.Area, 9);
        // The south wall again loses the door's 21 ft².
        Assert.Equal((200 - 21) * m2, c.First(x => x.Category == "Wall").Area, 9);
        Assert.True(door.Q > 0);
    }
}
