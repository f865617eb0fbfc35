/*
 * Tests what plugin start leaves behind: a cfg file listing every setting with the first line of
 * its explanation, one log line reporting patches with none failed, and the seven UngodlyDNO
 * systems placed in the game's fight and pathfinding groups.
 */
using System.IO;
using System.Linq;
using Systems.ComponentSystemGroups;
using UngodlyDNO;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void StartLeavesConfigPatchesAndSystems()
    {
        var host = Harness.World(Harness.Open(8));
        var cfg = File.ReadAllText(Path.Combine(Harness.Dir, "BepInEx", "config", UngodlyPlugin.GUID + ".cfg"));
        foreach (var s in UngodlyConfig.All)
        {
            Assert.Contains(s.Label + " = ", cfg);
            Assert.Contains(s.Explain.Split('\n')[0], cfg);
        }
        // The log line is counted rather than only searched for, so the line must appear exactly
        // once.
        Assert.Equal(1, Harness.LogCount("patches applied, 0 failed"));
        Assert.True(UngodlyPatches.Applied > 0);
        var world = host.Game.World;
        Assert.Contains(world.GetExistingSystem<FightGroup>().Systems, s => s is UngodlyAttackSearchSystem);
        Assert.Contains(world.GetExistingSystem<PathFindingGroup>().Systems, s => s is UngodlyPathFindingSystem);
        Assert.NotNull(world.GetExistingSystem<UngodlyBallisticsSystem>());
        Assert.Equal(7, world.Systems.Count(s => s.GetType().Namespace == "UngodlyDNO"));
    }
}
