/*
 * Tests how UngodlyRuntime hands work between the game's own systems and the mod's replacements.
 * It covers master and per-system switches, fallback when a replacement throws or logs too many
 * errors, and reinstalling after the ECS world is replaced. Each test opens a map with one
 * friendly archer and one enemy raider, then compares counters before and after some frames.
 * Defaults restores settings and clears faults in finally.
 */
using System;
using System.Linq;
using System.Threading;
using Example;
using Systems;
using Systems.FightSystems;
using Unity.Entities;
using UngodlyDNO;
using Xunit;

namespace Tests;

public class RuntimeTests
{
    static Host Battle()
    {
        var host = Harness.World(Harness.Open(10));
        Harness.Run("unit archer friendly ranged -3 0", "unit raider enemy melee 3 1");
        return host;
    }

    static void Defaults()
    {
        foreach (var s in UngodlyConfig.All) s.Entry.BoxedValue = s.Entry.DefaultValue;
        UngodlyRuntime.ClearFaults();
    }

    static T Sys<T>() where T : ComponentSystemBase => Harness.Host.Game.World.GetExistingSystem<T>();

    /// Frames run; returns how often the game's attack search ran and how many units the Ungodly AI updated meanwhile.
    static (int game, long ungodly) Run(int frames)
    {
        int game = AttackSearchSystem.UpdateCount;
        long ungodly = UngodlyStats.AiTicks;
        Harness.Run("frames " + frames);
        return (AttackSearchSystem.UpdateCount - game, UngodlyStats.AiTicks - ungodly);
    }

    [Fact]
    public void AiSwitchHandsTargetSearchBackAndForth()
    {
        Battle();
        try
        {
            // With two units, five frames give 10 AI unit updates and no run of the game's search;
            // switching the AI off reverses this to 5 and 0.
            Assert.Equal((0, 10L), Run(5));
            Harness.Run("set Replace Vanilla Combat AI false");
            Assert.Equal((5, 0L), Run(5));
            Assert.False(UngodlyRuntime.AiActive);
            Assert.False(Sys<UngodlyAttackSearchSystem>().Enabled);
            Harness.Run("set Replace Vanilla Combat AI true");
            Assert.Equal((0, 10L), Run(5));
        }
        finally { Defaults(); }
    }

    [Fact]
    public void MasterAndPerSystemSwitches()
    {
        Battle();
        try
        {
            // These are the four teleport guard systems; the runtime must hold the same instances
            // in SnapCollision and SnapMove.
            ComponentSystemBase[] guards = { Sys<TeleportSnapshotCollisionSystem>(), Sys<TeleportGuardCollisionSystem>(), Sys<TeleportSnapshotMoveSystem>(), Sys<TeleportGuardMoveSystem>() };
            Assert.Same(guards[0], UngodlyRuntime.SnapCollision);
            Assert.Same(guards[2], UngodlyRuntime.SnapMove);
            int paths = PathFindingSystem.UpdateCount;
            // With the master switch off, every UngodlyDNO system is disabled and the game's
            // pathfinding runs once per frame, 3 times in 3 frames.
            Harness.Run("set Mod Enabled false", "frames 3");
            Assert.False(UngodlyRuntime.AiActive || UngodlyRuntime.PathActive || UngodlyRuntime.BallisticsActive || UngodlyRuntime.GuardActive || UngodlyRuntime.MecActive);
            Assert.DoesNotContain(Harness.Host.Game.World.Systems, s => s.GetType().Namespace == "UngodlyDNO" && s.Enabled);
            Assert.Equal(paths + 3, PathFindingSystem.UpdateCount);
            Assert.StartsWith("off - Mod Enabled", UngodlyRuntime.Describe(false, false, true));

            // With the pathfinding replacement and teleport blocking off, all four guard systems
            // go off, while AI, ballistics and MEC stay on.
            Harness.Run("set Mod Enabled true", "set Replace Vanilla Pathfinding false", "set Block Teleports false", "frames 1");
            Assert.True(UngodlyRuntime.AiActive && UngodlyRuntime.BallisticsActive && UngodlyRuntime.MecActive);
            Assert.False(UngodlyRuntime.PathActive || UngodlyRuntime.GuardActive || Sys<UngodlyPathFindingSystem>().Enabled);
            Assert.All(guards, g => Assert.False(g.Enabled));
            Assert.Equal("off - original game system", UngodlyRuntime.Describe(UngodlyRuntime.PathActive, false, false));
            // Turning blocking back on re-enables the guards, whatever the ballistics and MEC
            // switches turned off in the same run.
            Harness.Run("set Block Teleports true", "set Replace Vanilla Ballistics false", "set Run Game Coroutines On MEC Pro false", "frames 1");
            Assert.All(guards, g => Assert.True(g.Enabled));
            Assert.False(UngodlyRuntime.BallisticsActive || UngodlyRuntime.MecActive || Sys<UngodlyBallisticsSystem>().Enabled);
        }
        finally { Defaults(); }
    }

    [Fact]
    public void ThrowingAiFaultsWithinASecondAndClearRearmsIt()
    {
        Battle();
        int warnings = Harness.LogCount("Combat AI hit");
        // A unit marked broken makes the AI throw. Within 60 frames, one second, the AI must fault
        // with exactly one warning logged.
        Harness.Run("unit wreck enemy melee 4 -2 broken", "frames 60");
        Assert.True(UngodlyRuntime.AiFaulted);
        Assert.Equal(warnings + 1, Harness.LogCount("Combat AI hit"));
        Assert.StartsWith("FAULTED", UngodlyRuntime.Describe(UngodlyRuntime.AiActive, UngodlyRuntime.AiFaulted, true));
        // Once the AI has faulted, the game's search runs every frame again (5 in 5) and the other
        // replacements stay unfaulted.
        Assert.Equal((5, 0L), Run(5));
        Assert.False(UngodlyRuntime.PathFaulted || UngodlyRuntime.BallisticsFaulted || UngodlyRuntime.GuardFaulted);

        // Clearing re-arms the AI, so it runs at once. The broken unit is still present, so the AI
        // faults again within 60 frames.
        UngodlyRuntime.ClearFaults();
        var (game, ungodly) = Run(2);
        Assert.Equal(0, game);
        Assert.True(ungodly > 0 && UngodlyRuntime.AiActive);
        Harness.Run("frames 60");
        Assert.True(UngodlyRuntime.AiFaulted);
        UngodlyRuntime.ClearFaults();
    }

    [Fact]
    public void HealthCheckCountsErrorsPerHalfSecondAgainstThreshold()
    {
        Battle();
        try
        {
            // Errors are counted per 32-frame check against a threshold of 10: 9 path errors stay
            // below it, while 10 ballistics errors reach it.
            Harness.Run("set Error Fallback Threshold 10", "frames 32");
            Interlocked.Add(ref UngodlyStats.PathErrors, 9);
            Interlocked.Add(ref UngodlyStats.BalErrors, 10);
            Interlocked.Add(ref UngodlyStats.TpErrors, 5);
            Harness.Run("frames 32");
            // These 5 teleport errors fall in the next check, so neither check holds 10.
            Interlocked.Add(ref UngodlyStats.TpErrors, 5);
            Harness.Run("frames 32");
            Assert.False(UngodlyRuntime.PathFaulted || UngodlyRuntime.AiFaulted);
            Assert.False(UngodlyRuntime.GuardFaulted); // 5 and 5 in two checks
            Assert.True(UngodlyRuntime.BallisticsFaulted);
            Assert.False(UngodlyRuntime.BallisticsActive || Sys<UngodlyBallisticsSystem>().Enabled);

            // Ten teleport errors in one check fault the guard and disable the teleport systems.
            Interlocked.Add(ref UngodlyStats.TpErrors, 10);
            Harness.Run("frames 32");
            Assert.True(UngodlyRuntime.GuardFaulted);
            Assert.False(Sys<TeleportGuardMoveSystem>().Enabled || Sys<TeleportSnapshotCollisionSystem>().Enabled);

            // Errors counted before the clear are the new baseline and fault nothing again.
            Interlocked.Add(ref UngodlyStats.BalErrors, 10);
            UngodlyRuntime.ClearFaults();
            Harness.Run("frames 32");
            Assert.False(UngodlyRuntime.BallisticsFaulted || UngodlyRuntime.GuardFaulted);
            Assert.True(UngodlyRuntime.BallisticsActive && UngodlyRuntime.GuardActive && Sys<TeleportGuardMoveSystem>().Enabled);
        }
        finally { Defaults(); }
    }

    [Fact]
    public void WorldGoneThenReplacedReinstalls()
    {
        var host = Battle();
        var old = host.Game.World;
        // Disposing the world makes the runtime drop its system references and report that it is
        // waiting. The next Battle call builds a new world, where all seven systems are installed
        // again.
        old.Dispose();
        Harness.Run("frames 1");
        Assert.Null(UngodlyRuntime.SnapCollision);
        Assert.False(UngodlyRuntime.AiActive || UngodlyRuntime.GuardActive);
        Assert.Equal("waiting for the game world", UngodlyRuntime.WorldStatus);

        Battle();
        var world = host.Game.World;
        Assert.NotSame(old, world);
        Assert.Same(world.GetExistingSystem<TeleportSnapshotCollisionSystem>(), UngodlyRuntime.SnapCollision);
        Assert.Equal(7, world.Systems.Count(s => s.GetType().Namespace == "UngodlyDNO" && s.Enabled));
        Assert.Contains("7 of 7", UngodlyRuntime.WorldStatus);
        // Two units over two frames give 4 AI updates and no run of the game's search.
        Assert.Equal((0, 4L), Run(2));
    }
}
