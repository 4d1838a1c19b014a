/*
 * Checks that the grid rebind service moves plan dimensions from host grids onto the grids of a
 * linked model that lie on the same line, keeping the measured value and the prefix, and that it
 * keeps and flags a dimension whose grid has no such partner. The test builds two host grids, one
 * pipe and a second document with two grids, and places that document as a link shifted 10 ft
 * along X. It draws one dimension from each host grid to the pipe axis, then lists the grid
 * sources and rebinds onto the link keyed "AR.rvt".
 */
using Autodesk.Revit.DB;
using LorroFen.Services.MEP.AutoDimension;

namespace LorroFen.Tests.Marking;

public class GridRebindTests
{
    [Fact]
    public void Rebind_MovesDimensionsOntoTheLinkGridsOfTheSameLine_KeepingValuesAndText()
    {
        var m = new MarkingModel();
        // Host grid along the X axis at y = 0; the shifted link grid A runs from x = -10 to 30 on
        // the same line.
        var hostGrid = m.Grid(m.Doc, -5, 0, 30, 0);
        // Vertical host grid at x = 25; link grid B lands at 16 + 10 = 26, 1 ft away.
        var strayGrid = m.Grid(m.Doc, 25, -5, 25, 30);
        var pipe = m.Pipe(0, 5, 20, 5);
        var linked = new Document();
        // The link is shifted 10 ft along X: its grid A still lies on the host grid's line; its
        // grid B lies 1 ft off the stray grid's line.
        var linkGrid = m.Grid(linked, -20, 0, 20, 0);
        m.Grid(linked, 16, -5, 16, 30);
        Dimension onGrid = null!, offGrid = null!;
        m.Edit(() =>
        {
            RevitLinkInstance.Make(m.Doc, linked, "AR.rvt", Transform.CreateTranslation(new XYZ(10, 0, 0)));
            // Vertical dimension from the grid at y = 0 to the pipe at y = 5, so its value is 5
            // ft.
            onGrid = Dimension(m, new XYZ(2, 0, 0), XYZ.BasisY, new Reference(hostGrid), pipe);
            onGrid.Prefix = "до оси ";
            offGrid = Dimension(m, new XYZ(0, 7, 0), XYZ.BasisX, new Reference(strayGrid), pipe);
        });
        var service = TestHost.Get<IGridRebindService>();

        var sources = service.Sources(m.Doc, m.Plan);
        GridRebindReport report = service.Rebind(m.Doc, m.Plan, "AR.rvt", null);

        // Both the host and the link report two grids each.
        Assert.Equal([("", 2), ("AR.rvt", 2)], sources.Select(s => (s.Key, s.Grids)));
        Assert.Equal(2, report.Checked);
        Assert.Equal(1, report.Rebound);
        // The rebound dimension is a new element and the old one is gone, so the test finds it as
        // the plan's only dimension other than offGrid.
        Assert.False(onGrid.IsValidObject);
        var rebuilt = new FilteredElementCollector(m.Doc, m.Plan.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Single(d => d.Id != offGrid.Id);
        var refs = rebuilt.References.Cast<Reference>().ToList();
        Assert.Contains(refs, r => r.LinkedElementId == linkGrid.Id);
        // Compared to 6 decimal places: pipe y 5 minus grid y 0.
        Assert.Equal(5.0, rebuilt.Value!.Value, 6);
        Assert.Equal("до оси ", rebuilt.Prefix);
        // No link grid on the stray grid's line: the dimension stays and asks for attention.
        Assert.True(offGrid.IsValidObject);
        Assert.Equal([offGrid.Id], report.Attention);
        Assert.Contains(report.Notes, n => n.Contains(strayGrid.Name));
    }

    private static Dimension Dimension(MarkingModel m, XYZ origin, XYZ direction, Reference grid, Element pipe)
    {
        var axis = pipe.get_Geometry(new Options { ComputeReferences = true, View = m.Plan }).OfType<Line>().Single().Reference;
        var refs = new ReferenceArray();
        refs.Append(grid);
        refs.Append(axis);
        return m.Doc.Create.NewDimension(m.Plan, Line.CreateBound(origin, origin + direction), refs);
    }
}
