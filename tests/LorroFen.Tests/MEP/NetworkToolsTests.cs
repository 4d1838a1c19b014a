/*
 * Drives the steps of the network pipe commands against a document built per test: picking a pair,
 * disconnecting, finding the closest connector pair, moving and joining, turning and merging
 * pipes, rotating a fitting about its connected port, and turning a ribbon button into a panel's
 * dialog launcher. Pipe makes pipes, Click queues selection references that NetworkPick.PickPair
 * takes in order, and Run wraps each change in its own committed transaction. An empty click queue
 * makes the pick throw a cancellation.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Commands.MEP;
using LorroFen.Core.FittingRotation;
using LorroFen.Services.Common;
using LorroFen.Services.MEP;

namespace LorroFen.Tests.MEP;

public class NetworkToolsTests
{
    private readonly Document _doc = new();
    private readonly UIDocument _ui;
    /// <summary>
    /// Made once in the constructor and used by every pipe the Pipe helper creates.
    /// </summary>
    private readonly ElementId _system, _steel, _level;

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts from a fresh document with one
    /// system type, pipe type and level.
    /// </summary>
    public NetworkToolsTests()
    {
        _ui = new UIDocument(_doc);
        using var tx = new Transaction(_doc, "model");
        tx.Start();
        _system = ElementType.Make<PipingSystemType>(_doc, "Т1").Id;
        _steel = ElementType.Make<PipeType>(_doc, "Сталь").Id;
        _level = Level.Create(_doc, 0).Id;
        tx.Commit();
    }

    private static XYZ P(double x, double y, double z = 0) => new(x, y, z);

    /// <summary>
    /// Pipes made without a diameter all share 0.1, which makes them the same size for the merge
    /// test.
    /// </summary>
    private Pipe Pipe(XYZ a, XYZ b, double diameter = 0.1)
    {
        using var tx = new Transaction(_doc, "pipe");
        tx.Start();
        var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(_doc, _system, _steel, _level, a, b);
        pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
        tx.Commit();
        return pipe;
    }

    /// <summary>
    /// The document must be inside a started transaction to be changed, so every step goes through
    /// here.
    /// </summary>
    private void Run(Action change)
    {
        using var tx = new Transaction(_doc, "step");
        tx.Start();
        change();
        tx.Commit();
    }

    /// <summary>
    /// Each later pick takes the next queued reference, in the order the elements are passed here.
    /// </summary>
    private void Click(params Element[] elements)
    {
        foreach (var e in elements) _ui.Selection.References.Enqueue(new Reference(e));
    }

    /// <summary>
    /// Connector 0 of a pipe sits at its start point and connector 1 at its end; the tests look
    /// connectors up by these indexes.
    /// </summary>
    private static XYZ Start(MEPCurve c) => ((LocationCurve)c.Location).Curve.GetEndPoint(0);

    private static XYZ End(MEPCurve c) => ((LocationCurve)c.Location).Curve.GetEndPoint(1);

    [Fact]
    public void Disconnect_BreaksTheLinkOfThePickedPair_AndEscEndsThePicks()
    {
        var a = Pipe(P(0, 0), P(10, 0));
        var b = Pipe(P(10, 0), P(20, 0));
        // a's end meets b's start at x = 10.
        Run(() => a.ConnectorManager.Lookup(1).ConnectTo(b.ConnectorManager.Lookup(0)));
        Click(a, b);

        // The disconnect step as the command runs it.
        var (first, second) = NetworkPick.PickPair(_ui, true, "1", "2");
        Run(() =>
        {
            // Every connector of the first element is visited, and each link owned by the second
            // element is broken. ToList copies the matches first, so AllRefs is not walked while
            // links are being removed from it.
            foreach (var c in MepHelper.ConnectorArray(first))
            foreach (var r in c.AllRefs.Cast<Connector>().Where(r => r.Owner.Id == second.Id).ToList())
                r.DisconnectFrom(c);
        });

        // Both sides of the link must be free, not just the one that was disconnected.
        Assert.False(a.ConnectorManager.Lookup(1).IsConnected);
        Assert.False(b.ConnectorManager.Lookup(0).IsConnected);
        // No more clicks: the pick is cancelled, which ends the command's loop.
        Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(() => NetworkPick.PickPair(_ui, true, "1", "2"));
    }

    [Fact]
    public void ClosestConnectorPair_WithoutAlign_TakesOnlyFacingConnectors()
    {
        var target = Pipe(P(0, 0), P(10, 0));
        var facing = Pipe(P(12, 1), P(20, 1));
        var across = Pipe(P(10.5, 0.5), P(10.5, 6));

        // target's end at (10, 0) and facing's start at (12, 1) point at each other, so they pair
        // despite the 1 ft offset in y.
        var pair = MepHelper.ClosestConnectorPair(target, facing, align: false);
        Assert.True(pair[0].Origin.IsAlmostEqualTo(P(10, 0)) && pair[1].Origin.IsAlmostEqualTo(P(12, 1)));
        // across runs along y, so its near connector at (10.5, 0.5) faces −y, not the target.
        // There is no pair without align, but with align that same connector is taken.
        Assert.Null(MepHelper.ClosestConnectorPair(target, across, align: false));
        Assert.True(MepHelper.ClosestConnectorPair(target, across, align: true)[1].Origin.IsAlmostEqualTo(P(10.5, 0.5)));
    }

    [Fact]
    public void MoveConnect_PicksInTheSetOrder_MovesTheMovingPipeOntoTheTarget_AndJoinsThem()
    {
        var target = Pipe(P(0, 0), P(10, 0));
        var moving = Pipe(P(12, 1), P(20, 1));
        // The moving pipe is clicked first; with false as the second argument PickPair still
        // returns target then moving, as Assert.Same checks.
        Click(moving, target);

        // "Сначала — что присоединить": the first click is the moving element.
        var (t, m) = NetworkPick.PickPair(_ui, false, "target", "moving");
        var pair = MepHelper.ClosestConnectorPair(t, m, align: false);
        Run(() =>
        {
            // The offset is (10, 0) − (12, 1) = (−2, −1), which puts moving's start on target's
            // end and its end at (18, 0).
            ElementTransformUtils.MoveElement(_doc, m.Id, pair[0].Origin - pair[1].Origin);
            pair[1].ConnectTo(pair[0]);
        });

        Assert.Same(target, t);
        Assert.True(Start(moving).IsAlmostEqualTo(P(10, 0)));
        Assert.True(End(moving).IsAlmostEqualTo(P(18, 0)));
        Assert.True(target.ConnectorManager.Lookup(1).IsConnectedTo(moving.ConnectorManager.Lookup(0)));
    }

    [Fact]
    public void MoveConnectAlign_TurnsAPipeAtAnAngleInline_AndMergesSameSizePipes_KeepingTheFarNeighbour()
    {
        var target = Pipe(P(0, 0), P(10, 0));
        // moving is vertical, and its far end at (12, 8) is linked to neighbour's start at (16, 0)
        // even though the two points differ.
        var moving = Pipe(P(12, 2), P(12, 8));
        var neighbour = Pipe(P(16, 0), P(20, 0));
        var thinner = Pipe(P(30, 0), P(40, 0), 0.05);
        Run(() => moving.ConnectorManager.Lookup(1).ConnectTo(neighbour.ConnectorManager.Lookup(0)));

        // With align the pair is target's end (10, 0) and moving's start (12, 2), although that
        // connector faces −y.
        var pair = MepHelper.ClosestConnectorPair(target, moving, align: true);
        var (tc, mc) = (pair[0], pair[1]);
        var joint = tc.Origin;
        Run(() =>
        {
            // The command's move, then its turn by π minus the angle between the connector axes.
            ElementTransformUtils.MoveElement(_doc, moving.Id, tc.Origin - mc.Origin);
            // Trace: the move by (−2, −2) puts moving on (10, 0)–(10, 6). +x × −y gives −z, and
            // the angle between the connector axes is π/2, so the turn is π − π/2 = π/2 about −z
            // through (10, 0). That swings the far end from (10, 6) to (16, 0), in line with
            // target and on neighbour's start.
            var axis = tc.CoordinateSystem.BasisZ.CrossProduct(mc.CoordinateSystem.BasisZ).Normalize();
            ElementTransformUtils.RotateElement(_doc, moving.Id, Line.CreateBound(joint, joint + axis),
                Math.PI - tc.CoordinateSystem.BasisZ.AngleTo(mc.CoordinateSystem.BasisZ));
            Assert.True(MepCurveMerger.CanMerge(target, moving, tc, mc));
            // Merge deletes moving, stretches target to (16, 0) and carries moving's link to
            // neighbour over to target, as the asserts below show.
            MepCurveMerger.Merge(_doc, target, moving, joint);
        });

        Assert.Null(_doc.GetElement(moving.Id));
        Assert.True(End(target).IsAlmostEqualTo(P(16, 0)));
        Assert.True(target.ConnectorManager.Lookup(1).IsConnectedTo(neighbour.ConnectorManager.Lookup(0)));
        // thinner lies on target's line but has diameter 0.05 against 0.1, and CanMerge refuses
        // it.
        var other = MepHelper.ClosestConnectorPair(target, thinner, align: true);
        Assert.False(MepCurveMerger.CanMerge(target, thinner, other[0], other[1]));
    }

    [Fact]
    public void RotateFitting_TurnsAboutTheConnectedPort_TheFreePortMoves()
    {
        FamilyInstance elbow = null;
        var pipe = Pipe(P(0, 0), P(9.5, 0));
        Run(() =>
        {
            var symbol = FamilySymbol.Make(_doc, "Отвод", "90°", BuiltInCategory.OST_PipeFitting);
            // Placed at (10, 0), port 0 lands at (9.5, 0) facing −x and port 1 lands at (10, 0.5)
            // facing +y.
            symbol.Connectors.Add((P(-0.5, 0), P(-1, 0), Domain.DomainPiping, ConnectorProfileType.Round, 0.05));
            symbol.Connectors.Add((P(0, 0.5), P(0, 1), Domain.DomainPiping, ConnectorProfileType.Round, 0.05));
            symbol.Activate();
            elbow = _doc.Create.NewFamilyInstance(P(10, 0), symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            elbow.MEPModel.ConnectorManager.Lookup(0).ConnectTo(pipe.ConnectorManager.Lookup(1));
        });

        // The ports as the command hands them to the planner; the click is nearer the free port.
        var ports = MepHelper.ConnectorArray(elbow).Select(c => new RotationPort(
            new RotationVector(c.Origin.X, c.Origin.Y, c.Origin.Z),
            new RotationVector(c.CoordinateSystem.BasisZ.X, c.CoordinateSystem.BasisZ.Y, c.CoordinateSystem.BasisZ.Z),
            c.IsConnected)).ToList();
        // The planner gets each port's origin, facing and connected flag, the click point (10,
        // 0.6) and two axis vectors, and returns a pivot and a direction.
        var axis = FittingRotationPlanner.Plan(ports, new RotationVector(10, 0.6, 0), new RotationVector(1, 0, 0), new RotationVector(0, 1, 0));
        var pivot = new XYZ(axis.Pivot.X, axis.Pivot.Y, axis.Pivot.Z);
        // A quarter turn about an axis along +x through the connected port keeps that port fixed
        // and turns the free port from (10, 0.5) to (10, 0, 0.5), facing up.
        Run(() => ElementTransformUtils.RotateElement(_doc, elbow.Id,
            Line.CreateBound(pivot, pivot + new XYZ(axis.Direction.X, axis.Direction.Y, axis.Direction.Z)), Math.PI / 2));

        var held = elbow.MEPModel.ConnectorManager.Lookup(0);
        var free = elbow.MEPModel.ConnectorManager.Lookup(1);
        Assert.True(held.Origin.IsAlmostEqualTo(P(9.5, 0)));
        Assert.True(free.Origin.IsAlmostEqualTo(P(10, 0, 0.5)));
        Assert.True(free.CoordinateSystem.BasisZ.IsAlmostEqualTo(XYZ.BasisZ));
    }

    [Fact]
    public void SettingsButton_BecomesTheCornerArrowOfTheNetworksPanel()
    {
        // The networks panel as the host shows it (the add-in's ribbon calls need ImageSource, a WPF type).
        var source = new Autodesk.Windows.RibbonPanelSource { Title = "Сети" };
        // Ids end in the command name, which is how the settings button is told apart from the
        // other button on the panel.
        source.Items.Add(new Autodesk.Windows.RibbonCommandItem { Id = "CustomCtrl_%LorroFen%Сети%DisconnectCommand" });
        source.Items.Add(new Autodesk.Windows.RibbonCommandItem { Id = "CustomCtrl_%LorroFen%Сети%NetworkToolsSettingsCommand" });
        var tab = new Autodesk.Windows.RibbonTab { Title = "LorroFen" };
        tab.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = source });
        // A new ribbon control holds only this tab, so Attach cannot find another panel.
        Autodesk.Windows.ComponentManager.Ribbon = new Autodesk.Windows.RibbonControl();
        Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(tab);

        // Attach finds the tab and the panel by title, moves the settings button out of the
        // panel's items into its DialogLauncher, and returns true. With a panel title that is not
        // on the tab, it returns false.
        Assert.True(RibbonDialogLauncher.Attach("LorroFen", "Сети", "NetworkToolsSettingsCommand"));
        Assert.EndsWith("NetworkToolsSettingsCommand", source.DialogLauncher.Id);
        Assert.Single(source.Items);
        Assert.False(RibbonDialogLauncher.Attach("LorroFen", "АР", "NetworkToolsSettingsCommand"));
    }
}
