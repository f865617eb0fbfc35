// Stand-in for the game's spatial search grid: entities by point or xz bounds in square cells, ring and line queries.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

namespace Utility;

/// The entity query a map is refilled from (PopulateSpatialMap*).
public struct SpatialMapUtilityData
{
    internal EntityQuery Query;
    public static SpatialMapUtilityData Initialize(EntityQuery query) => new() { Query = query };
    public void SafeDispose() => Query = null;
}

/// Class-backed: copies share the grid. Entries are (entity, bounds minX,minZ,maxX,maxZ); a point has min == max.
/// A ring query visits entries nearest first; a "ring" is a band one cell wide of distance from the point.
public struct SpatialSearchMap
{
    Grid _g;

    sealed class Grid
    {
        public float Cell;
        public readonly List<(Entity e, float4 b)> Items = new();
        public readonly Dictionary<long, List<int>> Cells = new();
        public readonly Cursor[] Rings = new Cursor[128], Lines = new Cursor[128];
        public Cursor Ring(int t) => Rings[t & 127] ??= new();
        public Cursor Line(int t) => Lines[t & 127] ??= new();
        public int C(float v) => (int)MathF.Floor(v / Cell);
        public static long Key(int x, int z) => ((long)x << 32) | (uint)z;
    }

    sealed class Cursor
    {
        public readonly List<(int i, float d)> List = new();
        public readonly HashSet<int> Seen = new();
        public int Pos = -1, LastRing;
        public Entity Current;
        public void Reset() { List.Clear(); Seen.Clear(); Pos = -1; LastRing = -1; Current = Entity.Null; }
    }

    /// resolution 20 gives 2-unit cells, 10 gives 4-unit cells (a 40-unit span split `resolution` ways).
    public void LazyInitialize(SystemBase system, int resolution, bool a, bool b) => _g ??= new() { Cell = 40f / Math.Max(1, resolution) };

    public int CurrentDetailCount => _g?.Items.Count ?? 0;

    public void Clear() { if (_g != null) lock (_g) { _g.Items.Clear(); _g.Cells.Clear(); } }

    public JobHandle ClearAndCheckCapacityAsync(EntityQuery query, JobHandle dependency) { Clear(); return dependency; }

    public void SafeDispose() { Clear(); _g = null; }

    public void Add(Entity entity, float4 bounds)
    {
        var g = _g;
        lock (g)
        {
            int index = g.Items.Count;
            g.Items.Add((entity, bounds));
            int x0 = g.C(bounds.x), z0 = g.C(bounds.y), x1 = Math.Min(g.C(bounds.z), x0 + 255), z1 = Math.Min(g.C(bounds.w), z0 + 255);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = Grid.Key(x, z);
                    if (!g.Cells.TryGetValue(k, out var list)) g.Cells[k] = list = new();
                    list.Add(index);
                }
        }
    }

    public void AddParallel(float2 position, Entity entity) => Add(entity, new float4(position, position));

    /// Obstacles: the xz bounds of each entity's box, local [-0.5,0.5]³ under its LocalToWorld.
    public JobHandle PopulateSpatialMapBounds(SystemBase system, JobHandle dependency, uint version, SpatialMapUtilityData data, bool a)
    {
        Clear();
        var em = system.EntityManager;
        using var entities = data.Query.ToEntityArray(Allocator.Temp);
        foreach (var e in entities)
        {
            float4x4 m = em.GetComponentData<LocalToWorld>(e).Value;
            var b = new float4(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
            for (int c = 0; c < 8; c++)
            {
                float3 p = math.mul(m, new float4((c & 1) - 0.5f, ((c >> 1) & 1) - 0.5f, ((c >> 2) & 1) - 0.5f, 1f)).xyz;
                b = new float4(MathF.Min(b.x, p.x), MathF.Min(b.y, p.z), MathF.Max(b.z, p.x), MathF.Max(b.w, p.z));
            }
            Add(e, b);
        }
        return dependency;
    }

    /// Points: each entity of the query at its Translation.xz.
    public JobHandle PopulateSpatialMapDeferredPointParallel(SystemBase system, JobHandle dependency, uint version, SpatialMapUtilityData data, bool a)
    {
        Clear();
        var em = system.EntityManager;
        using var entities = data.Query.ToEntityArray(Allocator.Temp);
        foreach (var e in entities) AddParallel(em.GetComponentData<Translation>(e).Value.xz, e);
        return dependency;
    }

    static float Dist(float2 p, float4 b) => math.distance(p, UtilityMethods.ClosestPointOnRect(b, p));

    static float FarDist(float2 p, float4 b) => math.length(new float2(MathF.Max(MathF.Abs(p.x - b.x), MathF.Abs(p.x - b.z)), MathF.Max(MathF.Abs(p.y - b.y), MathF.Abs(p.y - b.w))));

    /// Collects entries reaching into [minRadius, maxRadius + one cell] around the point, sorted by distance.
    public void BeginIterateParallel(float2 point, float maxRadius, float minRadius, int thread)
    {
        var g = _g;
        if (g == null) return;
        var cur = g.Ring(thread);
        cur.Reset();
        float reach = maxRadius + g.Cell;
        int x0 = g.C(point.x - reach), x1 = g.C(point.x + reach), z0 = g.C(point.y - reach), z1 = g.C(point.y + reach);
        void Take(List<int> list)
        {
            foreach (int i in list)
            {
                if (!cur.Seen.Add(i)) continue;
                float4 b = g.Items[i].b;
                float d = Dist(point, b);
                if (d <= reach && FarDist(point, b) >= minRadius) cur.List.Add((i, d));
            }
        }
        if ((double)(x1 - x0 + 1) * (z1 - z0 + 1) > g.Cells.Count)
        {
            foreach (var kv in g.Cells)
            {
                int x = (int)(kv.Key >> 32), z = (int)kv.Key;
                if (x >= x0 && x <= x1 && z >= z0 && z <= z1) Take(kv.Value);
            }
        }
        else
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (g.Cells.TryGetValue(Grid.Key(x, z), out var list)) Take(list);
        cur.List.Sort((p, q) => p.d != q.d ? p.d.CompareTo(q.d) : p.i.CompareTo(q.i));
    }

    /// Next entry: false when done. empty = the step holds no entity; nextRing = this entry opens a
    /// farther ring than the previous one (true on the first entry).
    public bool IterateParallel(ref bool empty, ref bool nextRing, int thread)
    {
        var cur = _g?.Ring(thread);
        if (cur == null || ++cur.Pos >= cur.List.Count)
        {
            empty = true;
            nextRing = false;
            if (cur != null) cur.Current = Entity.Null;
            return false;
        }
        var (i, d) = cur.List[cur.Pos];
        int ring = (int)(d / _g.Cell);
        nextRing = ring != cur.LastRing;
        cur.LastRing = ring;
        cur.Current = _g.Items[i].e;
        empty = cur.Current == Entity.Null;
        return true;
    }

    public Entity GetCurrentEntityParallel(int thread) => _g?.Ring(thread).Current ?? Entity.Null;

    /// Entries of the cells the segment crosses, each once, in the order the walk meets them.
    public void BeginTraversLineParallel(float2 from, float2 to, int thread)
    {
        var g = _g;
        if (g == null) return;
        var cur = g.Line(thread);
        cur.Reset();
        int x = g.C(from.x), z = g.C(from.y), xe = g.C(to.x), ze = g.C(to.y);
        float2 d = to - from;
        int sx = Math.Sign(d.x), sz = Math.Sign(d.y);
        float tdx = sx != 0 ? g.Cell / MathF.Abs(d.x) : float.MaxValue, tdz = sz != 0 ? g.Cell / MathF.Abs(d.y) : float.MaxValue;
        float tx = sx != 0 ? ((sx > 0 ? (x + 1) * g.Cell : x * g.Cell) - from.x) / d.x : float.MaxValue;
        float tz = sz != 0 ? ((sz > 0 ? (z + 1) * g.Cell : z * g.Cell) - from.y) / d.y : float.MaxValue;
        for (int steps = 0; steps < 4096; steps++)
        {
            if (g.Cells.TryGetValue(Grid.Key(x, z), out var list))
                foreach (int i in list)
                    if (cur.Seen.Add(i)) cur.List.Add((i, 0f));
            if ((x == xe && z == ze) || MathF.Min(tx, tz) > 1f) break;
            if (tx < tz) { x += sx; tx += tdx; } else { z += sz; tz += tdz; }
        }
    }

    /// Next entity along the line: false when done; skip = the step holds no entity.
    public bool TraversLineParallel(ref bool skip, int thread)
    {
        var cur = _g?.Line(thread);
        if (cur == null || ++cur.Pos >= cur.List.Count)
        {
            skip = true;
            if (cur != null) cur.Current = Entity.Null;
            return false;
        }
        cur.Current = _g.Items[cur.List[cur.Pos].i].e;
        skip = cur.Current == Entity.Null;
        return true;
    }

    public Entity GetCurrentEntityTraversParallel(int thread) => _g?.Line(thread).Current ?? Entity.Null;
}
