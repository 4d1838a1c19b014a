/*
 * Checks the auto dimension service, which ties pipes and ducts in a plan to the nearest grid or
 * wall face with dimensions. MarkingModel builds each scene in feet, and multiplying by
 * MarkingModel.Mm turns feet into millimetres, so 5 ft reads as 1524. The tests cover picking the
 * nearer grid, measuring to a pipe's axis or a rectangular duct's edge, choosing the near or far
 * edge, and walls in the host model and in a link.
 */
using Autodesk.Revit.DB;
using LorroFen.Core.AutoDimension;
using LorroFen.Models.MEP.AutoDimension;
using LorroFen.Services.MEP.AutoDimension;

namespace LorroFen.Tests.Marking;

public class AutoDimensionTests
{
    /// <summary>
    /// A dimension with no segments has one value; otherwise each segment's value is listed, so the
    /// sum is the full distance.
    /// </summary>
    private static List<double> Values(Dimension d) =>
        d.NumberOfSegments == 0 ? [d.Value!.Value * MarkingModel.Mm] : d.Segments.Cast<DimensionSegment>().Select(s => s.Value!.Value * MarkingModel.Mm).ToList();

    [Fact]
    public void Run_TiesPipesByAxisAndRectangularDuctsByEdgeToTheNearestGrid()
    {
        var m = new MarkingModel();
        var grid = m.Grid(m.Doc, -5, 0, 30, 0);
        m.Grid(m.Doc, -5, 40, 30, 40);
        var pipe = m.Pipe(0, 5, 20, 5);
        var duct = m.RectDuct(0, -8, 20, -8, widthMm: 400);
        var service = TestHost.Get<IAutoDimensionService>();
        var config = new AutoDimensionConfig { GridModel = AutoDimensionConfig.HostModel };

        var info = service.Describe(m.Doc, m.Plan, []);
        AutoDimensionReport report = service.Run(m.Doc, m.Plan, config, null, null);

        // Describe counts one pipe, one duct and no trays in the plan.
        Assert.Equal((1, 1, 0), (info.Pipes, info.Ducts, info.Trays));
        Assert.Empty(report.Errors);
        var dims = report.Created.Select(id => (Dimension)m.Doc.GetElement(id)).ToList();
        Assert.NotEmpty(dims);
        // Every dimension measures from the nearer grid (y = 0), not the far one (y = 40 ft).
        Assert.All(dims, d => Assert.Contains(d.References.Cast<Reference>(), r => r.ElementId == grid.Id));
        var pipeDim = dims.Single(d => d.References.Cast<Reference>().Any(r => r.ElementId == pipe.Id));
        var ductDim = dims.Single(d => d.References.Cast<Reference>().Any(r => r.ElementId == duct.Id));
        // The pipe axis is 5 ft from the grid, which is 1524 mm.
        Assert.Equal(5 * MarkingModel.Mm, Values(pipeDim).Sum(), 3);
        // The duct is measured to an edge (8 ft less or more half of its 400 mm), never to its axis.
        double ductValue = Values(ductDim).Sum();
        // The duct centre is 8 ft from the grid, which is 2438.4 mm, so the edge reads 2238.4 or
        // 2638.4.
        Assert.Contains(Math.Round(ductValue, 3), new[] { Math.Round(8 * MarkingModel.Mm - 200, 3), Math.Round(8 * MarkingModel.Mm + 200, 3) });
        // The two runs are the pipe and the duct.
        Assert.Equal(2, report.RunsDimensioned);
    }

    [Fact]
    public void Run_NearEdgeMeasuresTheDuctEdgeFacingTheGrid_FarEdgeTheOtherOne()
    {
        double Measured(EdgeSide edge)
        {
            var m = new MarkingModel();
            m.Grid(m.Doc, -5, 0, 30, 0);
            m.RectDuct(0, 10, 20, 10, widthMm: 500);
            var config = new AutoDimensionConfig { GridModel = AutoDimensionConfig.HostModel, Edge = edge };
            var report = TestHost.Get<IAutoDimensionService>().Run(m.Doc, m.Plan, config, null, null);
            return Values((Dimension)m.Doc.GetElement(report.Created.Single())).Sum();
        }

        // The centre is 10 ft from the grid, which is 3048 mm. The near edge reads 3048 − 250 =
        // 2798 and the far edge reads 3048 + 250 = 3298.
        Assert.Equal(10 * MarkingModel.Mm - 250, Measured(EdgeSide.Near), 3);
        Assert.Equal(10 * MarkingModel.Mm + 250, Measured(EdgeSide.Far), 3);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Run_TiesAPipeToTheNearFaceOfAWall(bool hostListed)
    {
        var m = new MarkingModel();
        m.Wall(m.Doc, -5, 0, 30, 0, 200);
        // The pipe is 1524 mm from the wall line; half the 200 mm thickness is 100, so the near
        // face is 1424 away.
        m.Pipe(0, 1524 / MarkingModel.Mm, 20, 1524 / MarkingModel.Mm);
        // No model list, as in a config never saved, restricts nothing: the host's walls count too.
        var config = new AutoDimensionConfig { StructureModels = hostListed ? [AutoDimensionConfig.HostModel] : null };

        var report = TestHost.Get<IAutoDimensionService>().Run(m.Doc, m.Plan, config, null, null);

        Assert.Equal(1424, Values((Dimension)m.Doc.GetElement(report.Created.Single())).Sum(), 3);
    }

    [Fact]
    public void Run_TiesAPipeToTheFaceOfAWallInALink()
    {
        var m = new MarkingModel();
        var linked = new Document();
        m.Wall(linked, -15, 0, 20, 0, 200);
        // The link is shifted 10 ft along x, which moves the wall along its own line, so the
        // distance to it does not change.
        m.Edit(() => RevitLinkInstance.Make(m.Doc, linked, "AR.rvt", Transform.CreateTranslation(new XYZ(10, 0, 0))));
        m.Pipe(0, 1524 / MarkingModel.Mm, 20, 1524 / MarkingModel.Mm);

        // A default config, with no model list, also lets linked walls count.
        var report = TestHost.Get<IAutoDimensionService>().Run(m.Doc, m.Plan, new AutoDimensionConfig(), null, null);

        Assert.Empty(report.Errors);
        Assert.Equal(1424, Values((Dimension)m.Doc.GetElement(report.Created.Single())).Sum(), 3);
    }
}
