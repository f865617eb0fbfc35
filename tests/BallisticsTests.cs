using Components;
using Components.RawComponents;
using Example;
using Unity.Mathematics;
using UngodlyDNO;
using Xunit;

namespace Tests;

public class BallisticsTests
{
    static readonly string[] Wall =
    {
        "....................", "....................", "..........#.........", "..........#.........", "..........#.........",
        "..........#.........", "..........#.........", "....................", "....................", "....................",
    };

    static ProjectileFlyData Shot(Host host, string shooter) => host.Game.EntityManager.GetComponentData<ProjectileFlyData>(host.Game[shooter + ".shot"]);

    /// A walking target (2 units/s across the line of fire) is led by the heading over the flight time:
    /// the re-aimed shot keeps its horizontal speed 12 and takes the target's 2 units/s sideways, half with Lead Strength 0.5.
    [Fact]
    public void ShotAtWalkingTargetLeadsIt()
    {
        var host = Harness.World(Harness.Open(20));
        Harness.Run("set Dispersion Scale 0", "unit hunter friendly ranged -6 -3", "unit runner enemy melee 6 -3",
            "unit hunter2 friendly ranged -6 3", "unit runner2 enemy melee 6 3",
            "heading runner 0 2", "shoot hunter runner", "frames 1", "set Lead Strength 0.5", "heading runner2 0 2", "shoot hunter2 runner2", "frames 1");
        var full = Shot(host, "hunter").velocity;
        Assert.Equal(2f, full.z, 2);
        Assert.Equal(math.sqrt(140f), full.x, 2);
        Assert.Equal(1f, Shot(host, "hunter2").velocity.z, 2);
        Assert.Equal(2, UngodlyStats.BalLead);
        Assert.Equal(2, UngodlyStats.BalSolved);
    }

    /// A wall between shooter and target cuts the first arc: it is raised (steeper, more gravity), and not with
    /// Arc Raise Attempts 0. The unraised shot is still re-aimed, with the integrator's half step in its vy.
    [Fact]
    public void ArcIsRaisedOverWall()
    {
        var host = Harness.World(Wall);
        Harness.Run("set Dispersion Scale 0", "unit archer friendly ranged -6 0.5", "unit target enemy melee 6 0.5", "shoot archer target", "frames 1");
        var raised = Shot(host, "archer");
        Assert.Equal(1, UngodlyStats.BalArcsRaised);
        Harness.Run("set Arc Raise Attempts 0", "shoot archer target", "frames 1");
        var low = Shot(host, "archer");
        Assert.Equal(1, UngodlyStats.BalArcsRaised);
        Assert.Equal(2, UngodlyStats.BalSolved);
        Assert.True(raised.gravity < low.gravity - 5f && raised.velocity.y > low.velocity.y + 3f);
        // Flight time 1 s from y 1 over a peak of 3.05 to mid-height 0.9: g = -16.80, vy = 8.30 - 0.14 (half step) - 0.28 (one step flown).
        Assert.Equal(-16.80f, low.gravity, 2);
        Assert.Equal(7.88f, low.velocity.y, 2);
    }

    /// A shot that has left its spawn point, and a shot at a building, keep the arc they were fired on.
    [Fact]
    public void NoReAimAfterSpawnOrAtBuilding()
    {
        var host = Harness.World(Harness.Open(20));
        var em = host.Game.EntityManager;
        Harness.Run("unit archer friendly ranged -6 -3", "unit target enemy melee 6 -3", "heading target 0 2", "shoot archer target");
        var shot = host.Game["archer.shot"];
        var fired = em.GetComponentData<ProjectileFlyData>(shot);
        em.SetComponentData(shot, new Unity.Transforms.Translation { Value = fired.spawnPosition + fired.velocity / 60f });
        Harness.Run("frames 1");
        Assert.Equal(fired.velocity.z, Shot(host, "archer").velocity.z);
        Assert.Equal(fired.gravity, Shot(host, "archer").gravity);
        em.AddComponentData(host.Game["target"], new BuildingBase());
        Harness.Run("shoot archer target");
        fired = Shot(host, "archer");
        Harness.Run("frames 1");
        Assert.Equal(fired.velocity.z, Shot(host, "archer").velocity.z);
        Assert.Equal(fired.gravity, Shot(host, "archer").gravity);
        Assert.Equal(0, UngodlyStats.BalSolved);
    }
}
