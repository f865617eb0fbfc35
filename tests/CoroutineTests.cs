/*
 * Tests the rerouting of a game coroutine started from a behaviour. It must run on MEC when the
 * setting allows it, end when the game stops it, and stay on Unity otherwise. Say captures what
 * the "task" commands print, while MecBridge.Running and UngodlyStats show where the task went.
 */
using MEC;
using UngodlyDNO;
using Xunit;

namespace Tests;

public class CoroutineTests
{
    /// Runs scenario commands and returns what they printed.
    static string Say(params string[] commands)
    {
        // Records how much output already exists, so only the text printed by these commands is
        // returned.
        int from = Harness.Output.ToString().Length;
        Harness.Run(commands);
        return Harness.Output.ToString()[from..];
    }

    static void Defaults()
    {
        // Returns every config entry to its default; it runs in finally, so it also undoes the set
        // commands when an assertion fails.
        foreach (var s in UngodlyConfig.All) s.Entry.BoxedValue = s.Entry.DefaultValue;
    }

    [Fact]
    public void GameTaskRunsOnMecAndEndsAfterItsSeconds()
    {
        Harness.World(Harness.Open(6));
        try
        {
            long redirected = UngodlyStats.CrRedirected;
            int logged = Harness.LogCount("[MEC Pro] Game.TimedTask coroutine");
            Assert.Contains("on MEC", Say("set Log Coroutine Redirects true", "task start 2"));
            Assert.Equal(redirected + 1, UngodlyStats.CrRedirected);
            Assert.Equal(logged + 1, Harness.LogCount("[MEC Pro] Game.TimedTask coroutine"));
            Assert.Equal(1, MecBridge.Running);
            // At 60 frames per second, a 2-second task is still running after 119 frames and
            // reports done after the 120th.
            Assert.Contains("not done", Say("frames 119", "show task"));
            Assert.Contains(", 2.00s later", Say("frames 1", "show task"));
            Assert.Equal(0, MecBridge.Running);
            Assert.Equal(0, Timing.KillCoroutines(MecBridge.Tag));
        }
        finally { Defaults(); }
    }

    [Theory]
    [InlineData("routine")]
    [InlineData("coroutine")]
    [InlineData("deactivate")]
    public void GameStopsItsTask(string how)
    {
        Harness.World(Harness.Open(6));
        Assert.Contains("on MEC", Say("task start 2", "frames 30"));
        Assert.Equal(1, MecBridge.Running);
        // Stopping by routine, by Coroutine handle or by deactivating the object must end the MEC
        // copy within two frames.
        Say("task stop " + how, "frames 2");
        Assert.Equal(0, MecBridge.Running);
        Assert.Contains("not done", Say("frames 120", "show task"));
        Assert.Equal(0, Timing.KillCoroutines(MecBridge.Tag));
    }

    [Fact]
    public void SettingOffOrOutsideBehaviourStaysOnUnity()
    {
        Harness.World(Harness.Open(6));
        try
        {
            long redirected = UngodlyStats.CrRedirected;
            Assert.Contains("on Unity", Say("set Run Game Coroutines On MEC Pro false", "frames 1", "task start 1"));
            Assert.Contains(", 1.00s later", Say("frames 60", "show task"));
            // A task started outside a behaviour stays on Unity even while MEC is active, and the
            // redirect count stays unchanged.
            Assert.Contains("on Unity", Say("set Run Game Coroutines On MEC Pro true", "frames 1", "task start 1 outside"));
            Assert.True(UngodlyRuntime.MecActive);
            Assert.Equal(0, MecBridge.Running);
            Assert.Contains(", 1.00s later", Say("frames 60", "show task"));
            Assert.Equal(redirected, UngodlyStats.CrRedirected);
        }
        finally { Defaults(); }
    }
}
