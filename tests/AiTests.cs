/*
 * Tests the Ungodly combat AI with scripted scenarios. Each test builds a fresh map with
 * Harness.World and places units and corpses with Harness.Run commands. It runs a few frames, then
 * reads targets, health, position and components by unit name from the game's EntityManager.
 * UngodlyStats counters show which AI path ran, and settings changed with "set" are set back
 * within the run. The last test calls UtilityCurves.Apply and AiTuning directly.
 */
using System.Linq;
using Components.RawComponents;
using Components.Skills;
using Components;
using Game;
using UngodlyDNO;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests;

public class AiTests
{
    /// <summary>
    /// Eight rows of 24 '.' tiles shared by every scenario; the resurrection test clones the array
    /// before changing a row, so this shared copy stays unchanged.
    /// </summary>
    static readonly string[] Field = Enumerable.Repeat(new string('.', 24), 8).ToArray();
    static GameWorld Game => Harness.Host.Game;
    static string Target(string n) => Game.NameOf(Game.EntityManager.GetComponentData<FightTarget>(Game[n]).Target);
    static float Hp(string n) => Game.EntityManager.GetComponentData<Health>(Game[n]).currentHealth;
    static float X(string n) => Game.EntityManager.GetComponentData<Translation>(Game[n]).Value.x;
    static bool Has<T>(string n) => Game.EntityManager.HasComponent<T>(Game[n]);

    [Fact]
    public void RangedUnitPicksByScore()
    {
        Harness.World(Field);
        // Distances from the archer at (-8,0): near at (2,0) is 10 and weak at (3,2) is about
        // 11.18. Picking weak shows that its 15 hp outweighed the shorter distance.
        Harness.Run("unit archer friendly ranged -8 0", "unit near enemy melee 2 0", "unit weak enemy melee 3 2 hp=15", "frames 3");
        Assert.Equal("weak", Target("archer"));
        Assert.True(UngodlyStats.AiScored > 0);

        Harness.World(Field);
        // boss at (2,3) is about 10.44 away against near's 10, so here its power of 25 must tip
        // the score.
        Harness.Run("unit archer friendly ranged -8 0", "unit near enemy melee 2 0", "unit boss enemy melee 2 3 power=25", "frames 3");
        Assert.Equal("boss", Target("archer"));
    }

    [Fact]
    public void UtilityOffPicksClosest()
    {
        Harness.World(Field);
        // With utility scoring off, the nearer enemy wins (10 against about 11.18) and no
        // candidate is scored; the last command turns the setting back on.
        Harness.Run("set Utility Targeting false", "unit archer friendly ranged -8 0", "unit near enemy melee 2 0",
            "unit weak enemy melee 3 2 hp=15", "frames 3", "set Utility Targeting true");
        Assert.Equal("near", Target("archer"));
        Assert.Equal(0, UngodlyStats.AiScored);
    }

    [Fact]
    public void HealerHealsMostWoundedAllyInRange()
    {
        Harness.World(Field);
        // From the medic at (0,0): scratched is 2 away with 80 hp, wounded about 6.08 with 30 hp
        // and dying 11 with 5 hp. Only wounded gains the heal, from exactly one triage decision.
        Harness.Run("unit medic friendly healer 0 0", "unit scratched friendly melee 2 0 hp=80", "unit wounded friendly melee 6 1 hp=30",
            "unit dying friendly melee -11 0 hp=5", "frames 3");
        Assert.Equal(30 + SkillCastSystem.HealAmount, Hp("wounded"));
        Assert.Equal(80, Hp("scratched"));
        Assert.Equal(5, Hp("dying")); // out of cast range
        Assert.True(Has<HealSkillData>("medic"));
        Assert.Equal(1, UngodlyStats.AiTriage);
        Assert.Equal(0, UngodlyStats.AiErrors);

        // The game's own search (Triage off) also heals the more wounded of two allies in range, though it stands farther.
        Harness.World(Field);
        // wounded at (2,1.2) is about 2.33 away against scratched's 2.
        Harness.Run("set Healer Triage false", "unit medic friendly healer 0 0", "unit scratched friendly melee 2 0 hp=80",
            "unit wounded friendly melee 2 1.2 hp=30", "frames 3", "set Healer Triage true");
        Assert.Equal(30 + SkillCastSystem.HealAmount, Hp("wounded"));
        Assert.Equal(80, Hp("scratched"));
    }

    [Fact]
    public void MeleeUnitDropsBuildingPendingDestruction()
    {
        Harness.World(Field);
        Harness.Run("unit knight friendly melee 0 0");
        var em = Game.EntityManager;
        // A bare entity is built as a building with a position, bounds and DelayedDestroy, then
        // set as the knight's fight target by hand.
        var hall = em.CreateEntity();
        em.AddComponentData(hall, new Translation { Value = new float3(4, 0, 0) });
        em.AddComponentData(hall, new BuildingBase { currentMapWorldBounds = new float4(3, -1, 5, 1) });
        em.AddComponentData(hall, new DelayedDestroy());
        em.AddComponentData(Game["knight"], new FightTarget(hall));
        Harness.Run("frames 30");
        Assert.Equal(0f, X("knight")); // dropped: it does not walk to the hall
        Assert.Equal(0, UngodlyStats.AiErrors);
    }

    [Fact]
    public void ResurrectorRaisesNearestCorpseAndSkipsUnreachable()
    {
        var rows = (string[])Field.Clone();
        rows[3] = "...............#........";
        Harness.World(rows);
        // From the necromancer at (-6,0), close at (-8,3) is about 3.61 away and far at (2,0) is
        // 8. So close is raised and far stays dead.
        Harness.Run("unit necro enemy resurrector -6 0", "corpse far friendly 2 0", "corpse close friendly -8 3", "frames 3");
        Assert.False(Has<Dead>("close"));
        Assert.True(Has<Dead>("far"));
        Assert.True(Has<EnemyResurrectionSkillData>("necro"));

        // A player resurrector leaves a corpse inside a wall, as the game's own rule does.
        foreach (var nearest in new[] { "true", "false" })
        {
            Harness.World(rows);
            Harness.Run("set Nearest Corpse Resurrection " + nearest, "unit priest friendly resurrector 6 -2", "corpse walled enemy 3.5 0.5", "frames 3");
            Assert.False(Has<PlayerResurrectionSkillData>("priest"));
            Assert.True(Has<Dead>("walled"));
        }
        // The loop's last pass left the setting off, so it is turned back on here.
        Harness.Run("set Nearest Corpse Resurrection true");
        Assert.Equal(0, UngodlyStats.AiErrors);
    }

    [Fact]
    public void RushedRangedUnitKites()
    {
        Harness.World(Field);
        // The bowman starts at x -4 and must end below -5, more than one unit back from the
        // charging knight, within 90 frames.
        Harness.Run("unit bowman enemy ranged -4 0", "unit knight friendly melee 4 0", "frames 90");
        Assert.True(X("bowman") < -5f);
        Assert.True(UngodlyStats.AiKites > 0);

        Harness.World(Field);
        Harness.Run("unit archer friendly ranged -4 0", "unit raider enemy melee 4 0", "frames 90");
        // A friendly archer does not kite by default: it stays exactly at x -4 and no kite is
        // counted until the Your Units setting is on.
        Assert.Equal(-4f, X("archer"));
        Assert.Equal(0, UngodlyStats.AiKites);
        Harness.Run("set Ranged Kiting (Your Units) true", "frames 30");
        Assert.True(X("archer") < -5f);

        Harness.World(Field);
        Harness.Run("set Ranged Kiting (Your Units) true", "unit guard friendly ranged -4 0 hold", "unit raider enemy melee 4 0", "frames 120",
            "set Ranged Kiting (Your Units) false");
        Assert.Equal(-4f, X("guard"));
        Assert.Equal("raider", Target("guard"));
        Assert.Equal(0, UngodlyStats.AiKites);
    }

    [Fact]
    public void UtilityCurvesRules()
    {
        int[] falling = { UtilityCurves.Proximity, UtilityCurves.FinishOff };
        int[] rising = { UtilityCurves.Threat, UtilityCurves.Counter, UtilityCurves.Overkill, UtilityCurves.Priority };
        foreach (var c in falling.Concat(rising))
        {
            Assert.Equal(0.6f, UtilityCurves.Apply(0.6f, c, 0.3f, 0f, 0.5f));
            Assert.Equal(0.6f, UtilityCurves.Apply(0.6f, c, 0.3f, -1f, 0.5f));
            // Inputs 0.2 and 0.8 must score within [0,1]: higher at 0.2 for falling curves and
            // higher at 0.8 for rising ones.
            float low = UtilityCurves.Apply(1f, c, 0.2f, 1f, 0f), high = UtilityCurves.Apply(1f, c, 0.8f, 1f, 0f);
            Assert.InRange(low, 0f, 1f);
            Assert.InRange(high, 0f, 1f);
            if (falling.Contains(c)) Assert.True(low > high, "falls: " + c);
            else Assert.True(high > low, "rises: " + c);
            // A larger weight makes the term count more: a bigger ratio between a good and a bad input.
            float ratio2 = UtilityCurves.Apply(1f, c, 0.8f, 2f, 0f) / UtilityCurves.Apply(1f, c, 0.2f, 2f, 0f);
            // Comparing absolute logs makes the check hold for falling curves too, whose ratio is
            // below 1.
            Assert.True(System.Math.Abs(System.MathF.Log(ratio2)) > System.Math.Abs(System.MathF.Log(high / low)), "weight: " + c);
            // Compensation lifts a partial response, never past 1.
            float comp = UtilityCurves.Apply(1f, c, 0.5f, 1f, 0.75f);
            Assert.True(comp > UtilityCurves.Apply(1f, c, 0.5f, 1f, 0f) && comp <= 1f, "compensation: " + c);
        }
        // With a sixth argument of 0.05, Proximity at input 1 yields that 0.05, to four places.
        Assert.Equal(0.05f, UtilityCurves.Apply(1f, UtilityCurves.Proximity, 1f, 1f, 0f, 0.05f), 4);

        Harness.World(Field);
        // Both expected factors fit 1 - 1/n. All six terms weighted give 5/6; with the Threat and
        // Priority weights at zero, four remain and give 0.75.
        Assert.Equal(1f - 1f / 6f, AiTuning.FromConfig().CompFactor, 4);
        Harness.Run("set Threat Weight 0", "set Priority Target Weight 0");
        Assert.Equal(0.75f, AiTuning.FromConfig().CompFactor, 4);
        Harness.Run("set Threat Weight 0.7", "set Priority Target Weight 0.5");
    }
}
