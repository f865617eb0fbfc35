using Example;
using Unity.Transforms;
using UngodlyDNO;
using Xunit;

namespace Tests;

public class GuardTests
{
    static float X(Host host, string name) => host.Game.EntityManager.GetComponentData<Translation>(host.Game[name]).Value.x;

    /// A melee unit (speed 3.5) may move 3.5 * 6 / 60 + 0.35 = 0.7 a frame: a 10-cell shove by the collision pass, and a
    /// 10-unit step of the move pass, end at 0.7 along the jump; a shove within the limit, or any with Block Teleports off, stays.
    [Fact]
    public void JumpIsCutBackToAllowedDistance()
    {
        var host = Harness.World(Harness.Open(20));
        Harness.Run("unit a friendly melee -4.5 -4.5", "unit b friendly melee -4.5 -6.5", "unit m friendly melee -4.5 4.5",
            "shove a 10 0", "shove b 0.5 0", "heading m 600 0", "frames 1", "heading m 0 0");
        Assert.Equal(-3.8f, X(host, "a"), 3);
        Assert.Equal(-4.0f, X(host, "b"), 3);
        Assert.Equal(-3.8f, X(host, "m"), 3);
        Assert.Equal(2, UngodlyStats.TpBlocked);
        Harness.Run("set Block Teleports false", "shove a 10 0", "frames 1");
        Assert.Equal(6.2f, X(host, "a"), 3);
        Assert.Equal(2, UngodlyStats.TpBlocked);
    }

    /// The cut point (0.2, 1.5) has no region: the unit stays where it was.
    [Fact]
    public void CutOntoRegionlessCellStays()
    {
        var rows = Harness.Open(20);
        rows[7] = rows[8] = "..........  ........";
        var host = Harness.World(rows);
        Harness.Run("unit p friendly melee -0.5 1.5", "shove p 10 0", "frames 1");
        Assert.Equal(-0.5f, X(host, "p"), 3);
        Assert.Equal(1, UngodlyStats.TpBlocked);
    }

    /// Citizens (speed 2.5: limit 0.6) are guarded only with 'Guard Citizens & Workers' on; the dead never are.
    [Fact]
    public void CitizensGuardedOnlyWhenSwitchedOn()
    {
        var host = Harness.World(Harness.Open(20));
        Harness.Run("unit c friendly citizen -4.5 4.5", "unit w friendly citizen -4.5 6.5", "corpse d friendly -4.5 -4.5",
            "shove c 10 0", "shove d 10 0", "frames 1", "set Guard Citizens & Workers false", "shove w 10 0", "frames 1");
        Assert.Equal(-3.9f, X(host, "c"), 3);
        Assert.Equal(5.5f, X(host, "w"), 3);
        Assert.Equal(5.5f, X(host, "d"), 3);
        Assert.Equal(1, UngodlyStats.TpBlocked);
    }
}
