using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;
using LorroFen.Services.RoomElevations;

namespace LorroFen.Tests.RoomElevations;

public class RoomElevationsTests
{
    /// <summary>A plan of one level: room 101 (three walls and an arc wall, a column island, a door).</summary>
    private sealed class Plan
    {
        /// <summary>
        /// Each plan owns its own document, so a test that builds two plans gets two independent
        /// models.
        /// </summary>
        public readonly Document Doc = new();
        public Level Level;
        public Room Room;
        public ElementId TitleBlockId;

        public Plan()
        {
            using var tx = new Transaction(Doc, "model");
            tx.Start();
            Level = Level.Create(Doc, 0);
            // These are the section, text note and title block types for the run. The title block
            // extent is 1.38 × 0.97 ft.
            ViewFamilyType.Make(Doc, "Разрез", ViewFamily.Section);
            ElementType.Make<TextNoteType>(Doc, "2.5");
            var block = FamilySymbol.Make(Doc, "Рамка", "А3", BuiltInCategory.OST_TitleBlocks);
            block.Extent = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(1.38, 0.97, 0) };
            TitleBlockId = block.Id;
            // The plan view is made active because the labels and markers are looked for in the
            // active view.
            Doc.ActiveView = ViewPlan.Create(Doc, ViewFamilyType.Make(Doc, "План", ViewFamily.FloorPlan).Id, Level.Id);
            Room = MakeRoom(Doc, Level, "101", "Кухня", 0, 0);
            var door = FamilySymbol.Make(Doc, "Дверь", "900", BuiltInCategory.OST_Doors);
            // The door is 3 ft wide, placed at (10, 0) in the middle of the bottom wall, and leads
            // into room 101.
            door.AddParameter("Ширина", StorageType.Double, 3.0, builtIn: BuiltInParameter.DOOR_WIDTH);
            door.Activate();
            Doc.Create.NewFamilyInstance(new XYZ(10, 0, 0), door, Level, StructuralType.NonStructural).ToRoom = Room;
            tx.Commit();
        }
    }

    /// <summary>20 × 12 ft walled room at (x, y) with an arc top wall and a 2 × 2 ft column in it.</summary>
    private static Room MakeRoom(Document doc, Level level, string number, string name, double x, double y)
    {
        XYZ P(double px, double py) => new(x + px, y + py, 0);
        // The walls are 0.5 ft thick and 10 ft high. The left wall runs top to bottom so the outer
        // loop stays continuous.
        var bottom = Wall.Make(doc, Line.CreateBound(P(0, 0), P(20, 0)), level, 0.5, 10);
        var right = Wall.Make(doc, Line.CreateBound(P(20, 0), P(20, 12)), level, 0.5, 10);
        var left = Wall.Make(doc, Line.CreateBound(P(0, 12), P(0, 0)), level, 0.5, 10);
        // The arc has no wall element: its boundary entry carries InvalidElementId, as do the four
        // sides of the column island.
        var arc = Arc.Create(P(20, 12), P(0, 12), P(10, 15));
        var island = new[] { P(8, 5), P(8, 7), P(10, 7), P(10, 5) };
        // The outer loop comes first and the island loop second.
        return Room.Make(doc, level, number, name, 9,
        [
            [(Line.CreateBound(P(0, 0), P(20, 0)), bottom.Id), (Line.CreateBound(P(20, 0), P(20, 12)), right.Id),
             (arc, ElementId.InvalidElementId), (Line.CreateBound(P(0, 12), P(0, 0)), left.Id)],
            Enumerable.Range(0, 4).Select(i => ((Curve)Line.CreateBound(island[i], island[(i + 1) % 4]), ElementId.InvalidElementId)),
        ]);
    }

    private static IRoomElevationsRunner Runner() => TestHost.Get<IRoomElevationsRunner>();

    /// <summary>
    /// Replace mode lets a second run over the same room rebuild its set.
    /// </summary>
    private static RoomElevationsSettings Settings(Plan plan) => new()
    {
        TitleBlockTypeId = (int)plan.TitleBlockId.Value,
        NameTemplate = "Р_{Номер}_{N}",
        ExistingMode = ExistingElevationMode.Replace,
        PlaceFoldLines = false,
    };

    private static List<T> All<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    [Fact]
    public void Generate_MakesOneSectionPerFace_PlacesThemOnANewSheet_AnnotatesAndTags_AndReplaceRemovesTheOldSet()
    {
        var plan = new Plan();
        var room = new RoomRefItem((int)plan.Room.Id.Value);

        var report = Runner().Run(new UIDocument(plan.Doc), [room], Settings(plan));

        var sections = All<ViewSection>(plan.Doc);
        // Bottom, right and left walls, the arc's chords and the column's four sides.
        var chords = sections.Count - 7;
        Assert.True(chords >= 2, $"arc chords: {chords}");
        Assert.Equal(sections.Count, report.ViewsCreated);
        // Names follow Р_{Номер}_{N}: room 101, then 1 up to the section count.
        Assert.Equal(Enumerable.Range(1, sections.Count).Select(n => $"Р_101_{n}").Order(), sections.Select(s => s.Name).Order());
        Assert.Equal(1, report.RoomsProcessed);

        var sheet = Assert.Single(All<ViewSheet>(plan.Doc));
        var boxes = All<Viewport>(plan.Doc).Where(v => v.SheetId == sheet.Id).Select(v => v.GetBoxOutline()).ToList();
        Assert.Equal(sections.Count, boxes.Count);
        Assert.Equal(sections.Count, report.ViewsPlacedOnSheet);
        // Viewport boxes may touch but not overlap. The 1e-9 margin keeps shared edges from
        // counting as overlap.
        for (var i = 0; i < boxes.Count; i++)
            for (var j = i + 1; j < boxes.Count; j++)
                Assert.False(boxes[i].MinimumPoint.X < boxes[j].MaximumPoint.X - 1e-9 && boxes[j].MinimumPoint.X < boxes[i].MaximumPoint.X - 1e-9
                             && boxes[i].MinimumPoint.Y < boxes[j].MaximumPoint.Y - 1e-9 && boxes[j].MinimumPoint.Y < boxes[i].MaximumPoint.Y - 1e-9);

        // One numbered label and one detail curve per section are drawn in the active plan view.
        var planNotes = All<TextNote>(plan.Doc).Where(n => n.OwnerViewId == plan.Doc.ActiveView.Id).ToList();
        Assert.Equal(Enumerable.Range(1, sections.Count).Select(n => n.ToString()).Order(), planNotes.Select(n => n.Text).Order());
        Assert.Equal(sections.Count, All<DetailCurve>(plan.Doc).Count(c => c.OwnerViewId == plan.Doc.ActiveView.Id));
        var tagged = Assert.Single(RoomElevationTags.All(plan.Doc)).Value;
        Assert.Equal(sections.Count, RoomElevationTags.ViewCount(tagged));

        // The second run replaces the set: the names stay the same, the old views are deleted, the
        // sheet is reused and the plan labels are not doubled.
        var again = Runner().Run(new UIDocument(plan.Doc), [room], Settings(plan));

        Assert.Equal(sections.Count, again.ViewsCreated);
        Assert.Equal(sections.Select(s => s.Name).Order(), All<ViewSection>(plan.Doc).Select(s => s.Name).Order());
        Assert.DoesNotContain(sections, s => s.IsValidObject);
        Assert.Equal(sheet.Id, Assert.Single(All<ViewSheet>(plan.Doc)).Id);
        Assert.Equal(sections.Count, All<TextNote>(plan.Doc).Count(n => n.OwnerViewId == plan.Doc.ActiveView.Id));
    }

    [Fact]
    public void Contour_OfALinkRoom_StaysInLinkCoordinates_FacesMoveToTheHost_AndASavedCornerStarts()
    {
        var host = new Plan();
        var linked = new Plan();
        RevitLinkInstance link;
        using (var tx = new Transaction(host.Doc, "link"))
        {
            tx.Start();
            // The link is moved by (100, 50).
            link = RevitLinkInstance.Create(host.Doc, linked.Doc, Transform.CreateTranslation(new XYZ(100, 50, 0)));
            tx.Commit();
        }
        var options = new BoundaryOptions { Clockwise = true, StartRule = StartCornerRule.Entrance, MinSegmentLengthFt = 0.3 };
        var collector = new RoomBoundaryCollector(options, new ElevationReport());

        // The contour stays in link coordinates. The door is on the bottom wall, which starts at
        // (20, 0) when walked clockwise.
        var contour = collector.CollectContour(linked.Room, link);
        Assert.Equal(StartCornerSource.Entrance, contour.Source);
        Assert.Equal(new Vec2(20, 0), contour.Segments[0].P0);
        Assert.Single(contour.Islands);
        Assert.Single(contour.Doors);

        using (var tx = new Transaction(host.Doc, "start"))
        {
            tx.Start();
            // The corner is written to the host document but given in link coordinates.
            RoomStartStore.Write(host.Doc, linked.Room, link, new Vec2(0, 12));
            tx.Commit();
        }
        options.ManualStart = (r, l) => RoomStartStore.Read(host.Doc, r, l);
        var data = new RoomBoundaryCollector(options, new ElevationReport()).Collect(linked.Room, link)!;

        // The saved corner wins over the entrance. (0, 12) moved by (100, 50) is (100, 62), and
        // the arc chord comes next clockwise, facing down into the room.
        var first = data.Faces[0];
        Assert.True(first.P0.IsAlmostEqualTo(new XYZ(100, 62, 0), 1e-9), first.P0.ToString());
        Assert.True(first.IsArcChord && first.InwardNormal.Y < 0);
        Assert.True(first.FromLink);
        Assert.Same(linked.Room, data.Source);
        // Loop 1 is the column island, and its faces are numbered straight after the outer loop's.
        Assert.Equal(4, data.Faces.Count(f => f.LoopIndex == 1));
        Assert.Equal(Enumerable.Range(1, data.Faces.Count), data.Faces.Select(f => f.FaceNumber));
        Assert.Equal(data.Faces.Count(f => f.LoopIndex == 0) + 1, data.Faces.First(f => f.LoopIndex == 1).FaceNumber);
    }

    [Fact]
    public void Walls_StitchIntoOneChain_AndAColumnAgainstAWallSkipsThatSide()
    {
        var plan = new Plan();
        var walls = All<Wall>(plan.Doc).Take(2).ToList();
        FamilyInstance column;
        using (var tx = new Transaction(plan.Doc, "column"))
        {
            tx.Start();
            var type = FamilySymbol.Make(plan.Doc, "Колонна", "400", BuiltInCategory.OST_Columns);
            type.Activate();
            type.Extent = new BoundingBoxXYZ { Min = new XYZ(-0.5, -0.5, 0), Max = new XYZ(0.5, 0.5, 10) };
            // A 1 × 1 ft column centred at (5, 0.75) spans y from 0.25 to 1.25, so its lower side
            // lies on the bottom wall's face at y 0.25.
            column = plan.Doc.Create.NewFamilyInstance(new XYZ(5, 0.75, 0), type, plan.Level, StructuralType.NonStructural);
            tx.Commit();
        }
        var report = new ElevationReport();
        var collector = new ElementElevationCollector(new BoundaryOptions(), report);

        var chain = Assert.Single(collector.CollectWalls(walls.Select(w => new WallPick { Wall = w, Exterior = true }).ToList()));
        Assert.Same(walls[1], chain.Source);
        Assert.True(chain.OpenChain);
        Assert.Equal([walls[1].Id, walls[0].Id], chain.Faces.Select(f => f.BoundingElementId));
        // The right wall's face is offset by half its 0.5 ft thickness and meets the bottom face
        // at (19.75, 0.25).
        Assert.True(chain.Faces[0].P1.IsAlmostEqualTo(new XYZ(19.75, 0.25, 0), 1e-9), chain.Faces[0].P1.ToString());
        // TopZ equals the walls' 10 ft height.
        Assert.Equal(10, chain.Faces[0].TopZ, 9);

        var sides = collector.CollectColumn(column, null)!;
        // The side lying on the wall stays in Faces but is marked skipped, which leaves three
        // sides to create.
        Assert.Equal(3, sides.CreatableFaceCount);
        var against = Assert.Single(sides.Faces, f => f.Skip == SkipReason.AdjacentWall);
        Assert.True(against.InwardNormal.IsAlmostEqualTo(-XYZ.BasisY, 1e-9));
    }

    [Fact]
    public void Column_TurnedInPlan_GivesItsOwnSidesOnItsFaces()
    {
        var plan = new Plan();
        FamilyInstance column;
        using (var tx = new Transaction(plan.Doc, "column"))
        {
            tx.Start();
            var type = FamilySymbol.Make(plan.Doc, "Колонна", "600×300", BuiltInCategory.OST_Columns);
            type.Extent = new BoundingBoxXYZ { Min = new XYZ(-1, -0.5, 0), Max = new XYZ(1, 0.5, 10) };
            type.Activate();
            column = plan.Doc.Create.NewFamilyInstance(new XYZ(5, 6, 0), type, plan.Level, StructuralType.NonStructural);
            // The column is turned 30° about the vertical axis through its insertion point.
            ElementTransformUtils.RotateElement(plan.Doc, column.Id, Line.CreateBound(new XYZ(5, 6, 0), new XYZ(5, 6, 1)), Math.PI / 6);
            tx.Commit();
        }

        var sides = new ElementElevationCollector(new BoundaryOptions(), new ElevationReport()).CollectColumn(column, null)!;

        // The 2 × 1 ft footprint keeps its side lengths after turning.
        Assert.Equal([1.0, 1.0, 2.0, 2.0], sides.Faces.Select(f => Math.Round(f.Length, 9)).Order());
        // Every side starts at a corner of the column, half its diagonal from the centre.
        Assert.All(sides.Faces, f => Assert.Equal(Math.Sqrt(1.25), new XYZ(f.P0.X - 5, f.P0.Y - 6, 0).GetLength(), 9));
    }

    [Fact]
    public void Report_CountsRoomsThatAreMissingOrUnplaced_AndSkipsAnExistingSetInSkipMode()
    {
        var plan = new Plan();
        Room unplaced;
        using (var tx = new Transaction(plan.Doc, "unplaced"))
        {
            tx.Start();
            unplaced = Room.Make(plan.Doc, plan.Level, "102", "Склад", 9, []);
            tx.Commit();
        }
        var settings = Settings(plan);
        settings.SheetMode = (int)SheetPlacementMode.NoSheets;
        // The first run, without sheets, gives room 101 a set, so in Skip mode the next run passes
        // that room over.
        Runner().Run(new UIDocument(plan.Doc), [new RoomRefItem((int)plan.Room.Id.Value)], settings);
        settings.ExistingMode = ExistingElevationMode.Skip;

        // Skips are reported in request order: the room that already has a set, an id that is not
        // a room, and a room with no boundary.
        var report = Runner().Run(new UIDocument(plan.Doc),
            [new RoomRefItem((int)plan.Room.Id.Value), new RoomRefItem(99999), new RoomRefItem((int)unplaced.Id.Value)], settings);

        Assert.Equal(0, report.RoomsProcessed);
        Assert.Equal(3, report.RoomsSkipped);
        Assert.Equal([SkipReason.RoomRedundant, SkipReason.NotARoom, SkipReason.RoomNotPlaced], report.Skipped.Select(s => s.Reason));
        // NoSheets means neither run made a sheet.
        Assert.Empty(All<ViewSheet>(plan.Doc));
        var text = TestHost.Get<IReportService>().Format(report);
        Assert.Contains("Пропущено: 3", text);
        Assert.Contains("Id 99999", text);
    }
}
