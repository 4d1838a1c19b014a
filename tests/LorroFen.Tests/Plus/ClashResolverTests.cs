/*
 * Builds a model of three steel pipes, writes four clash commands as JSON to a temporary file, and
 * drives the clash-resolver service through loading, executing and showing them. LoadCommands
 * parses the file against the document and counts the commands whose element exists.
 * ExecuteCommand then applies each command in file order, and ShowIn3D puts the command's element
 * into the active UI document. A final bypass placed too close to a run's end is refused and
 * leaves a status message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Models.BIM.ClashResolver;
using LorroFen.Services.BIM;

namespace LorroFen.Tests.Plus;

public class ClashResolverTests
{
    /// <summary>
    /// Converts millimetres to Revit's internal feet: 1 mm = 1/304.8 ft, so 3000 * Mm is the 3 m
    /// height of the bypassed run.
    /// </summary>
    private const double Mm = 1 / 304.8;

    [Fact]
    public void CommandsFromTheExport_MoveDeleteAndBypass()
    {
        var doc = new Document();
        Pipe bypassed, moved, deleted;
        using (var tx = new Transaction(doc, "модель"))
        {
            tx.Start();
            var level = Level.Create(doc, 0);
            var type = ElementType.Make<PipeType>(doc, "Сталь", BuiltInCategory.OST_PipeCurves);
            // This run goes 6000 mm along +X at Z = 3000 mm, so the clash point X = 3000 in the
            // first command is its midpoint, well away from both ends.
            bypassed = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, level.Id, new XYZ(0, 0, 3000 * Mm), new XYZ(6000 * Mm, 0, 3000 * Mm));
            // The runs to be moved and deleted lie on the level at Y = 1000 and 2000 mm, clear of
            // the first run.
            moved = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, level.Id, new XYZ(0, 1000 * Mm, 0), new XYZ(2000 * Mm, 1000 * Mm, 0));
            deleted = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, level.Id, new XYZ(0, 2000 * Mm, 0), new XYZ(2000 * Mm, 2000 * Mm, 0));
            tx.Commit();
        }
        string file = Path.GetTempFileName();
        // The $$ raw string keeps single braces as JSON and uses double braces for the
        // interpolated ids; the fourth command names id 99999, which no element in this document
        // has.
        File.WriteAllText(file, $$"""
            { "commands": [
              { "clash": "К1", "test": "ВК-КР", "elementId": {{bypassed.Id.Value}}, "otherId": {{moved.Id.Value}}, "action": "BYPASS", "direction": "UP", "offset": 300, "point": { "x": 3000, "y": 0, "z": 3000 } },
              { "clash": "К2", "test": "ВК-КР", "elementId": {{moved.Id.Value}}, "action": "MOVE", "direction": "LEFT", "offset": 200 },
              { "clash": "К3", "test": "ВК-КР", "elementId": {{deleted.Id.Value}}, "action": "DELETE" },
              { "clash": "К4", "test": "ВК-КР", "elementId": 99999, "action": "DELETE" }
            ] }
            """);
        // The window's event handler shows errors in a WPF dialog, so the test drives the service the
        // view model hands to it.
        var app = new UIApplication(doc);
        var service = TestHost.Get<IClashResolverService>();

        // Three of the four commands are found, because only the fourth one's id matches no
        // element.
        var (commands, found) = service.LoadCommands(file, doc);
        Assert.Equal(4, commands.Count);
        Assert.Equal(3, found);

        // The commands run in file order; only the fourth returns false, because its element does
        // not exist.
        Assert.Equal([true, true, true, false], commands.Select(c => service.ExecuteCommand(c, doc)));
        Assert.Null(doc.GetElement(deleted.Id));
        // Left of a run along +X is +Y.
        Assert.Equal(1200, ((LocationCurve)moved.Location).Curve.GetEndPoint(0).Y / Mm, 6);
        // The bypass: five connected runs, the middle one raised by the offset around the clash point.
        var pipes = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().Where(p => p.Id != moved.Id).ToList();
        // The bypass replaces the original run with five pieces; the moved pipe is excluded and
        // the deleted one is gone, so only the bypass pieces are counted.
        Assert.Equal(5, pipes.Count);
        // Only the raised piece has both ends above 3299 mm: 3000 mm plus the 300 mm offset gives
        // 3300.
        var middle = pipes.Single(p => ((LocationCurve)p.Location).Curve is var c && c.GetEndPoint(0).Z / Mm > 3299 && c.GetEndPoint(1).Z / Mm > 3299);
        // The raised piece starts at X = 2700 mm, 300 mm before the clash point at 3000.
        Assert.Equal(2700, ((LocationCurve)middle.Location).Curve.GetEndPoint(0).X / Mm, 6);
        // Both connectors are connected, so the pieces are joined rather than merely placed end to
        // end.
        Assert.True(middle.ConnectorManager.Lookup(0).IsConnected && middle.ConnectorManager.Lookup(1).IsConnected);

        // commands[1] is the MOVE command, so the shown set is the moved pipe alone.
        service.ShowIn3D(commands[1], app.ActiveUIDocument);
        Assert.Equal([moved.Id], app.ActiveUIDocument.Shown);

        // A bypass too near the end of the run changes nothing and says why.
        var nearEnd = new ClashCommand { ElementId = middle.Id.Value, Action = ClashAction.BYPASS, OffsetMm = 300, X = 2800, Z = 3300 };
        // The point X = 2800 is only 100 mm from the raised piece's start at 2700, so the service
        // changes nothing and reports why in Status.
        Assert.False(service.ExecuteCommand(nearEnd, doc));
        Assert.Contains("близко к концу", nearEnd.Status);
        File.Delete(file);
    }
}
