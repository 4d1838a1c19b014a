/*
 * Runs the heat balance through HeatBalanceViewModel on an in-memory Revit document. Each model is
 * a 20 by 10 ft rectangle of four walls with one hosted opening and a space in the middle, after
 * which CalculateCommand is executed. The view model collects the space's surfaces from the model
 * and resolves each R from parameters, the type catalogue, wall layers or defaults. It then fills
 * Rooms, Result and Diagnostics. Model sizes are in feet, so expected areas multiply by m2 to get
 * square metres.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Services.HeatBalance;
using LorroFen.ViewModels.HeatBalance;

namespace LorroFen.Tests.HeatBalance;

public class HeatBalanceRunTests
{
    [Fact]
    public void Calculate_SpaceBoundedByWallsWithAWindow_OnGroundUnderTheRoof()
    {
        var doc = new Document();
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            var level = Level.Create(doc, 0);
            var wallType = doc.AddElement(new ElementType(), BuiltInCategory.OST_Walls);
            wallType.Name = "НС-1";
            var p = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            // Walls run around the four corner points; the opening hosted on walls[0] comes out as
            // the south one in the checks.
            var walls = Enumerable.Range(0, 4).Select(i => Wall.Create(doc, Line.CreateBound(p[i], p[(i + 1) % 4]), level.Id)).ToList();
            walls.ForEach(w => w.SetTypeId(wallType.Id));
            var symbol = FamilySymbol.Make(doc, "Окно", "ОК-1", BuiltInCategory.OST_Windows);
            symbol.Activate();
            // Width 4 and height 5 ft give the 20 ft² opening that is subtracted from the south
            // wall.
            symbol.AddParameter("Ширина", StorageType.Double, 4.0);
            symbol.AddParameter("Высота", StorageType.Double, 5.0);
            // This R parameter on the window type is read with source ExplicitParameter.
            symbol.AddParameter("Сопротивление теплопередаче (R)", StorageType.Double, 0.6);
            doc.Create.NewFamilyInstance(new XYZ(10, 0, 0), symbol, level, StructuralType.NonStructural).Host = walls[0];
            var space = doc.Create.NewSpace(level, new UV(10, 5));
            space.Number = "101";
            t.Commit();
        }
        // A fresh file name for each run, so no catalogue file from another test is reused.
        var catalog = TypeResistanceCatalogService.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        // The entry's lower case and trailing space still match the wall type НС-1, as the
        // UserCatalog source on the south wall shows.
        catalog.Entries.Add(new TypeResistanceEntry { TypeName = "нс-1 ", ResistanceM2KW = 3.2 });
        var vm = new HeatBalanceViewModel(doc, catalog);

        vm.CalculateCommand.Execute(null);

        var row = Assert.Single(vm.Rooms);
        var s = row.Surfaces.ToDictionary(x => (x.Surface.Kind, x.Surface.Direction));
        const double m2 = 0.3048 * 0.3048;
        var window = s[(EnvelopeKind.Window, CardinalDirection.South)].Surface;
        Assert.Equal((20 * m2, 0.6, ResistanceSource.ExplicitParameter), (window.AreaM2, window.ResistanceM2KW, window.ResistanceSource));
        var south = s[(EnvelopeKind.Wall, CardinalDirection.South)];
        Assert.Equal((200 - 20) * m2, south.Surface.AreaM2, 9);
        Assert.Equal(ResistanceSource.UserCatalog, south.Surface.ResistanceSource);
        // Corner room: +0.05 on every wall; north and east also +0.10 for orientation.
        Assert.Equal(south.Surface.AreaM2 / 3.2 * 46 * 1.05, south.TotalWatts, 6);
        // The east wall is 10×10 ft, so 100 ft² at R 3.2, with factor 1 + 0.10 + 0.05.
        Assert.Equal(100 * m2 / 3.2 * 46 * 1.15, s[(EnvelopeKind.Wall, CardinalDirection.East)].TotalWatts, 6);
        // The roof has no R in the model, so it takes the default and appears in the Сопротивление
        // R diagnostics with a message naming Покрытие.
        Assert.Equal(ResistanceSource.DefaultValue, s[(EnvelopeKind.Roof, CardinalDirection.None)].Surface.ResistanceSource);
        Assert.True(s.ContainsKey((EnvelopeKind.GroundFloor, CardinalDirection.None)));
        // Four walls, the window, the roof and the ground floor make seven rows.
        Assert.Equal(7, row.Surfaces.Count);
        // The room loss is the surface rows plus infiltration, and it equals the building total
        // because there is one room.
        Assert.Equal(row.Surfaces.Sum(x => x.TotalWatts) + vm.Result.HeatLoss.InfiltrationWatts, row.HeatLossWatts, 6);
        Assert.Equal(row.HeatLossWatts, vm.Result.HeatLoss.TotalWatts, 9);
        Assert.True(row.HeatGainWatts > 0);
        Assert.Contains(vm.Diagnostics, d => d.Category == "Сопротивление R" && d.Message.Contains("Покрытие"));
    }

    [Fact]
    public void Calculate_WallTypeWithLayersAndADoor_ResolvesRByLayersAndTheDoorByItsKind()
    {
        var doc = new Document();
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            var level = Level.Create(doc, 0);
            var wallType = doc.AddElement(new HostObjAttributes(), BuiltInCategory.OST_Walls);
            // Thicknesses and conductivities are divided by 0.3048 to store them in feet-based
            // units; the expected R shows that they are read back as 0.38 m at 0.7 and 0.1 m at
            // 0.04 W/(m·K).
            wallType.Structure = new CompoundStructure(new[] { (0.38, 0.7), (0.1, 0.04) }.Select(l =>
            {
                var material = Material.Make(doc, "λ " + l.Item2);
                material.ThermalAssetId = PropertySetElement.Create(doc, new ThermalAsset { ThermalConductivity = l.Item2 / 0.3048 }).Id;
                return new CompoundStructureLayer(l.Item1 / 0.3048, material.Id);
            }));
            var p = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            var walls = Enumerable.Range(0, 4).Select(i => Wall.Create(doc, Line.CreateBound(p[i], p[(i + 1) % 4]), level.Id)).ToList();
            walls.ForEach(w => w.SetTypeId(wallType.Id));
            var symbol = FamilySymbol.Make(doc, "Дверь", "ДН-1", BuiltInCategory.OST_Doors);
            symbol.Activate();
            symbol.AddParameter("Ширина", StorageType.Double, 3.0);
            symbol.AddParameter("Высота", StorageType.Double, 7.0);
            // A 3 by 7 ft door, 21 ft², with no R parameter on its type.
            doc.Create.NewFamilyInstance(new XYZ(10, 0, 0), symbol, level, StructuralType.NonStructural).Host = walls[0];
            doc.Create.NewSpace(level, new UV(10, 5));
            t.Commit();
        }
        var vm = new HeatBalanceViewModel(doc, TypeResistanceCatalogService.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));

        vm.CalculateCommand.Execute(null);

        var s = Assert.Single(vm.Rooms).Surfaces.Select(x => x.Surface).ToList();
        const double m2 = 0.3048 * 0.3048;
        var door = Assert.Single(s, x => x.Kind == EnvelopeKind.Door);
        // The door has no R anywhere, so it gets the default 0.8.
        Assert.Equal((21 * m2, 0.8, ResistanceSource.DefaultValue), (door.AreaM2, door.ResistanceM2KW, door.ResistanceSource));
        var south = s.Single(x => x.Kind == EnvelopeKind.Wall && x.Direction == CardinalDirection.South);
        Assert.Equal((200 - 21) * m2, south.AreaM2, 9);
        Assert.Equal(ResistanceSource.LayerCalculation, south.ResistanceSource);
        // Layer R is 0.38/0.7 + 0.1/0.04, with the 1/8.7 inside and 1/23 outside films.
        Assert.Equal(1 / 8.7 + 0.38 / 0.7 + 0.1 / 0.04 + 1 / 23.0, south.ResistanceM2KW.Value, 9);
    }
}
