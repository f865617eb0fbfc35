using System.Linq;
using Example;
using Unity.Mathematics;
using Unity.Transforms;
using UngodlyDNO;
using Utility.NativeContainers;
using Xunit;
using static Components.Navigation;
using static Utility.EnumsStorage;

namespace Tests;

public class PathTests
{
    /// A wall down column 11 with a gap at the top (world z 4..6), a walled-off pocket around (8.5, -4.5).
    static readonly string[] Wall =
    {
        "...........#............", "...........#............", "........................", "........................",
        "...........#............", "...........#............", "...........#............", "...........#............",
        "...........#............", "...........#............", "...........#......#####.", "...........#......#...#.",
        "...........#......#...#.", "...........#......#...#.", "...........#......#####.", "...........#............",
    };

    static AgentStatus Status(Host host, string name) => host.Game.EntityManager.GetComponentData<AgentStatus>(host.Game[name]);
    static float2 Pos(Host host, string name) => host.Game.EntityManager.GetComponentData<Translation>(host.Game[name]).Value.xz;

    static RegionFlowField Field(GlobalMap map, int region, int id)
    {
        Assert.True(map.RequestKeyToFlowFieldKey.TryGetValue(new PathKey { regionId = region, uniqueRequestId = id }, out var key));
        Assert.True(map.RegionFields.TryGetField(key, out var field));
        return field;
    }

    /// Across the wall: an id, a field for every region of the route, and the unit walks them through the gap without
    /// ever standing on the wall; a second order to that cell from the same region reuses the id and builds nothing.
    [Fact]
    public void RouteThroughGapIsFollowedAndReused()
    {
        var host = Harness.World(Wall);
        var map = host.Game.FriendlyMap;
        Harness.Run("unit a friendly melee -2.5 -7.5", "unit b friendly melee -1.5 -5.5", "order a 2.5 -7.5", "frames 1");
        int id = Status(host, "a").PathId;
        Assert.Equal(PathRequestStatus.TargetFound, Status(host, "a").CurrentStatus);
        Assert.True(map.UniqueRequestIdRegion.TryGetFirstValue(id, out int region, out var it));
        int regions = 0;
        do { Field(map, region, id); regions++; } while (map.UniqueRequestIdRegion.TryGetNextValue(out region, ref it));
        Assert.Equal(5, regions);
        Assert.Equal(5, UngodlyStats.PathFields);
        Harness.Run("order b 2.5 -7.5", "frames 1");
        Assert.Equal(id, Status(host, "b").PathId);
        Assert.Equal((1L, 1L, 5L), (UngodlyStats.PathNew, UngodlyStats.PathReused, UngodlyStats.PathFields));
        float topZ = float.MinValue;
        for (int f = 0; f < 700 && Status(host, "a").PathId == id; f++)
        {
            host.Frame();
            Assert.True(map.GetRegionIdByPosition(Pos(host, "a")) > 0);
            topZ = math.max(topZ, Pos(host, "a").y);
        }
        Assert.Equal(new float2(2.5f, -7.5f), Pos(host, "a"));
        Assert.True(topZ > 4f);
    }

    /// A one-row region whose link lies on its lower side pushes down across it, not into the wall above.
    [Fact]
    public void OneRowRegionPushesAcrossItsLink()
    {
        var rows = Enumerable.Repeat("################", 7).Concat(Enumerable.Repeat("........########", 8)).Append("................").ToArray();
        var host = Harness.World(rows);
        Harness.Run("unit t friendly melee -4.5 0.5", "order t -4.5 -3.5", "frames 1");
        Assert.Equal(new float2(0f, -1f), Field(host.Game.FriendlyMap, host.Game.FriendlyMap.GetRegionIdByPosition(new float2(-4.5f, 0.5f)), Status(host, "t").PathId).GetForce(3));
        host.Frames(120);
        Assert.Equal(new float2(-4.5f, -3.5f), Pos(host, "t"));
    }

    /// The pocket, a wall cell and a point off the map are answered unreachable; none counts as a new route.
    [Fact]
    public void UnreachableTargetsAreCanceled()
    {
        var host = Harness.World(Wall);
        Harness.Run("unit p friendly citizen 5.5 -6.5", "unit q friendly citizen 5.5 -5.5", "unit r enemy citizen 4.5 -6.5",
            "order p 8.5 -4.5", "order q -0.5 -5.5", "order r 40 0", "frames 1");
        foreach (var n in new[] { "p", "q", "r" })
        {
            Assert.Equal(PathRequestStatus.Canceled, Status(host, n).CurrentStatus);
            Assert.Equal(-1, Status(host, n).PathId);
        }
        Assert.Equal((3L, 0L, 0L), (UngodlyStats.PathInvalid, UngodlyStats.PathNew, UngodlyStats.PathFields));
    }

    /// 25 new routes a frame: a side alone over the quota gets 25; both sides within it get all; 20+20 share it in
    /// proportion, rounded up (13+13); 30+30 split it evenly with the odd one to the enemy (12+13). The rest wait for later frames.
    [Theory]
    [InlineData(30, 0, 25, 0)]
    [InlineData(10, 12, 10, 12)]
    [InlineData(20, 20, 13, 13)]
    [InlineData(30, 30, 12, 13)]
    public void PerFrameQuotaIsSplitBetweenSides(int friendly, int enemy, int doneF, int doneE)
    {
        var host = Harness.World(Harness.Open(24));
        Harness.Run("set New Paths Per Frame 25", "set Path Time Budget (ms) 20");
        for (int i = 0; i < friendly + enemy; i++)
            Harness.Run($"unit u{i} {(i < friendly ? "friendly" : "enemy")} citizen {i % 8 - 11.5} -11.5", $"order u{i} {i % 20 - 9.5} {i / 20 + 9.5}");
        int Answered(int from, int to) => Enumerable.Range(from, to - from).Count(i => Status(host, "u" + i).PathId >= 0);
        host.Frame();
        Assert.Equal((doneF, doneE), (Answered(0, friendly), Answered(friendly, friendly + enemy)));
        Assert.Equal(friendly + enemy - doneF - doneE, UngodlyStats.PathDeferred);
        host.Frames(2);
        Assert.Equal(friendly + enemy, Answered(0, friendly + enemy));
    }

    /// With 8 directions an open region's goal field steers diagonally; with 4 a new field has only axis forces.
    [Fact]
    public void FieldsUseEightOrFourDirections()
    {
        var host = Harness.World(Harness.Open(16));
        var map = host.Game.FriendlyMap;
        Harness.Run("unit e friendly melee -7.5 -7.5", "order e -1.5 -1.5", "frames 1");
        var eight = Field(map, 1, Status(host, "e").PathId);
        Assert.Equal(math.normalize(new float2(1f, 1f)), eight.GetForce(0));
        Harness.Run("set 8-Direction Flow Fields false", "unit f friendly melee -1.5 -7.5", "order f -7.5 -1.5", "frames 1");
        var four = Field(map, 1, Status(host, "f").PathId);
        Assert.All(Enumerable.Range(0, four.Length), i => Assert.Equal(0f, four.GetForce(i).x * four.GetForce(i).y));
        Assert.Equal(63, Enumerable.Range(0, four.Length).Count(i => !four.GetForce(i).Equals(float2.zero)));
    }

    /// A route no agent holds goes at the next cleanup (every 8 frames) with its goal field; link fields and a route still
    /// walked stay; the same order afterwards is solved anew.
    [Fact]
    public void UnusedRoutesGoAtCleanup()
    {
        var host = Harness.World(Wall);
        var map = host.Game.FriendlyMap;
        Harness.Run("unit a friendly melee -2.5 -7.5", "unit b friendly melee -9.5 -7.5", "order a 2.5 -7.5", "order b -9.5 -3.5", "frames 1");
        int old = Status(host, "a").PathId;
        Assert.Equal((2, 7), (map.UniqueIdMap.Count(), map.RegionFields.Count));
        Harness.Run("heading a 0 0", "frames 8");
        Assert.Equal((1, 6), (map.UniqueIdMap.Count(), map.RegionFields.Count));
        Assert.False(map.UniqueRequestIdRegion.TryGetFirstValue(old, out _, out _));
        Assert.Equal(2, map.RequestKeyToFlowFieldKey.Count());
        Harness.Run("order a 2.5 -7.5", "frames 1");
        Assert.NotEqual(old, Status(host, "a").PathId);
        Assert.Equal((3L, 0L), (UngodlyStats.PathNew, UngodlyStats.PathReused));
    }
}
