// Stand-in for the game's path data: regions, links, flow fields and their keys, path requests.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Utility.NativeContainers;

public struct PathRequest
{
    public Entity agent;
    public float2 from, to;
    public int requestFrame;
}

public struct PathKey : IEquatable<PathKey>
{
    public int regionId, uniqueRequestId;
    public bool Equals(PathKey o) => regionId == o.regionId && uniqueRequestId == o.uniqueRequestId;
    public override int GetHashCode() => HashCode.Combine(regionId, uniqueRequestId);
}

/// Goal field: (region, target cell index, true); link field: (region, next region, false).
public struct FlowFieldKey : IEquatable<FlowFieldKey>
{
    public int regionId, target;
    public bool isGoal;
    public FlowFieldKey(int regionId, int target, bool isGoal) { this.regionId = regionId; this.target = target; this.isGoal = isGoal; }
    public bool Equals(FlowFieldKey o) => regionId == o.regionId && target == o.target && isGoal == o.isGoal;
    public override int GetHashCode() => HashCode.Combine(regionId, target, isGoal);
    public override string ToString() => $"FlowFieldKey({regionId}, {target}, {isGoal})";
}

/// Unit force per cell of a region's bounding box, row-major relative to minBounds.
public struct RegionFlowField
{
    float2[] _f;
    public RegionFlowField(int length, Allocator allocator) => _f = new float2[length];
    public int Length => _f?.Length ?? 0;
    public void SetForce(int index, float2 force) => _f[index] = force;
    public float2 GetForce(int index) => _f[index];
    public void Dispose() => _f = null;
}

/// Fields by key; class-backed, copies share them. The map owns added fields.
public struct FlowField
{
    Dictionary<FlowFieldKey, RegionFlowField> _d;
    internal static FlowField Create() => new() { _d = new() };
    public int Count => _d.Count;
    public bool HasFlowField(FlowFieldKey key) => _d.ContainsKey(key);
    public bool TryAddField(FlowFieldKey key, RegionFlowField field) => _d.TryAdd(key, field);
    public bool TryGetField(FlowFieldKey key, out RegionFlowField field) => _d.TryGetValue(key, out field);
    public bool TryRemoveField(FlowFieldKey key)
    {
        if (!_d.Remove(key, out var f)) return false;
        f.Dispose();
        return true;
    }
    internal void Dispose() { foreach (var f in _d.Values) f.Dispose(); _d.Clear(); }
}

/// A connected set of cells; bounds are inclusive cell coordinates of the playable map.
public struct Region
{
    public int regionId, areaId;
    public int2 minBounds, maxBounds;
    internal int[] links;
    internal int cells;
    public int LinksCount => links?.Length ?? 0;
    public int GetLink(int index) => links[index];
    public int MaxCellsCount => cells;
    public int RegionWidth => maxBounds.x - minBounds.x + 1;
    public int RegionHeight => maxBounds.y - minBounds.y + 1;
}

/// `length` cells from `origin` along +x (Horizontal, bit 0) or +y (Vertical) where regions.x
/// (lower/left) touches regions.y (upper/right); origin is the first cell on the upper/right side.
public struct RegionLink
{
    public enum Direction { Vertical = 0, Horizontal = 1 }
    public Direction direction;
    public int length;
    public int2 origin, regions;
    public bool IsConnectRegions(int a, int b) => (regions.x == a && regions.y == b) || (regions.x == b && regions.y == a);
}
