/*
 * Tests how the rotation planner picks an axis from a fitting's ports. It prefers the connected
 * port nearest the click, measured in the view plane, falls back to any port that has a direction,
 * and reduces both senses of an axis to one canonical direction.
 */
using LorroFen.Core.FittingRotation;

namespace LorroFen.Tests.Core;

public class FittingRotationTests
{
    private static RotationVector V(double x, double y, double z) => new(x, y, z);

    [Fact]
    public void Plan_TakesTheConnectedPortNearestTheClickOnScreen()
    {
        // The first two ports are connected; the third is not.
        var ports = new[]
        {
            new RotationPort(V(0, 0, 0), V(-1, 0, 0), true),
            new RotationPort(V(5, 0, 0), V(0, -1, 0), true),
            new RotationPort(V(9, 0, 0), V(0, 0, 1), false),
        };

        // On a plan view, depth (Z) does not count: the second port is nearer on screen.
        var axis = FittingRotationPlanner.Plan(ports, V(4, 0, 100), V(1, 0, 0), V(0, 1, 0));

        // The click (4, 0, 100), projected on right (1,0,0) and up (0,1,0), lies 1 from the port
        // at x=5 and 4 from the port at x=0. The result is the x=5 port, and its direction
        // (0,-1,0) comes back canonical as (0,1,0).
        Assert.Equal(V(5, 0, 0), axis.Pivot);
        Assert.Equal(V(0, 1, 0), axis.Direction);
        Assert.True(axis.OnConnected);
    }

    [Fact]
    public void Plan_FallsBackToAnyPortWithADirection_AndRefusesWithoutOne()
    {
        // With no click or view axes, the only port is used even though it is not connected. Its
        // direction (0,0,-2) is flipped to (0,0,2) with its length kept.
        var loose = FittingRotationPlanner.Plan([new RotationPort(V(1, 1, 1), V(0, 0, -2), false)], null, null, null);

        Assert.Equal(V(0, 0, 2), loose.Direction);
        Assert.False(loose.OnConnected);
        // A zero direction gives no axis, so Plan returns null.
        Assert.Null(FittingRotationPlanner.Plan([new RotationPort(V(0, 0, 0), V(0, 0, 0), true)], null, null, null));
    }

    [Fact]
    public void Canonical_GivesOneKeyForBothSensesOfAnAxis()
    {
        // In each case the first nonzero component comes out positive and the length is unchanged,
        // so opposite vectors share one key.
        Assert.Equal(V(1, -1, 0), FittingRotationPlanner.Canonical(V(-1, 1, 0)));
        Assert.Equal(V(0, 3, 0), FittingRotationPlanner.Canonical(V(0, -3, 0)));
        Assert.Equal(V(0.5, 0, 1), FittingRotationPlanner.Canonical(V(-0.5, 0, -1)));
    }
}
