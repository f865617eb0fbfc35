// Stand-in for the game's global map: playable grid of region ids, regions, links, areas, cell flags and path caches.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using static Utility.EnumsStorage;

namespace Utility.NativeContainers;

/// Class-backed: copies share every container. Playable cell (x, y) spans world x from
/// (x - half) * CellSize and z from (y - half) * CellSize; index y * size + x; value = region id
/// (0 = obstacle or no region, -1 returned off the map). The static lookups get no cell size and use 1.
public struct GlobalMap
{
    const int Block = 8;
    const GlobalMapCellFlags Off = GlobalMapCellFlags.Invalid | GlobalMapCellFlags.Unreachable;

    sealed class Data
    {
        public int Size, Half, H, OffX, OffY;
        public float Cell;
        public bool Updates;
        public NativeArray<int> Playable;
        public GlobalMapCellFlags[] Flags;
        public NativeParallelHashMap<int, Region> Regions;
        public NativeParallelHashMap<int, RegionLink> Links;
        public FlowField Fields;
        public NativeParallelHashMap<PathKey, FlowFieldKey> KeyToField;
        public NativeParallelHashMap<int2, int> UniqueIds;
        public NativeParallelMultiHashMap<int, int> RegionToIds, IdToRegions;

        public int Index(float2 p) => GlobalMap.Index(p, Cell, Half, Size);
        public GlobalMapCellFlags FlagsAt(int i) => i < 0 ? Off : Flags[i];
        public int AreaOfRegion(int r) => r > 0 && Regions.TryGetValue(r, out var g) ? g.areaId : 0;
        public int AreaAt(int i) => i < 0 ? 0 : AreaOfRegion(Playable[i]);
        public bool Free(int i, int areaId) => i >= 0 && Playable[i] > 0 && (areaId <= 0 || AreaAt(i) == areaId);
        public float2 Center(int x, int y) => new((x - Half + 0.5f) * Cell, (y - Half + 0.5f) * Cell);

        /// Visits the cells the segment crosses (-1 off the map) until `ok` says false.
        public bool Walk(float2 from, float2 to, Func<int, bool> ok)
        {
            float2 a = from / Cell + Half, b = to / Cell + Half, d = b - a;
            if (!float.IsFinite(a.x + a.y + b.x + b.y)) return false;
            int x = (int)MathF.Floor(a.x), y = (int)MathF.Floor(a.y), xe = (int)MathF.Floor(b.x), ye = (int)MathF.Floor(b.y);
            int sx = Math.Sign(d.x), sy = Math.Sign(d.y);
            float tdx = sx != 0 ? 1f / MathF.Abs(d.x) : float.MaxValue, tdy = sy != 0 ? 1f / MathF.Abs(d.y) : float.MaxValue;
            float tx = sx != 0 ? ((sx > 0 ? x + 1 : x) - a.x) / d.x : float.MaxValue, ty = sy != 0 ? ((sy > 0 ? y + 1 : y) - a.y) / d.y : float.MaxValue;
            for (int n = 0; n < 4 * Size + 4; n++)
            {
                if (!ok(x >= 0 && y >= 0 && x < Size && y < Size ? y * Size + x : -1)) return false;
                if ((x == xe && y == ye) || MathF.Min(tx, ty) > 1f) break;
                if (tx < ty) { x += sx; tx += tdx; } else { y += sy; ty += tdy; }
            }
            return true;
        }

        /// Free cell nearest `around` (its own cell gives `around` itself); on the first ring with
        /// free cells, the one whose centre is closest to `prefer`.
        public bool Nearest(float2 around, float2 prefer, int areaId, out float2 result)
        {
            result = around;
            if (!float.IsFinite(around.x + around.y)) return false;
            int cx = (int)Math.Clamp(Math.Floor(around.x / Cell) + Half, -Size, 2 * Size), cy = (int)Math.Clamp(Math.Floor(around.y / Cell) + Half, -Size, 2 * Size);
            for (int r = 0; r <= 2 * Size; r++)
            {
                float best = float.MaxValue;
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx += Math.Abs(dy) == r || r == 0 ? 1 : 2 * r)
                    {
                        int x = cx + dx, y = cy + dy;
                        if (x < 0 || y < 0 || x >= Size || y >= Size || !Free(y * Size + x, areaId)) continue;
                        if (r == 0) return true;
                        float2 c = Center(x, y);
                        float dd = math.distancesq(c, prefer);
                        if (dd < best) { best = dd; result = c; }
                    }
                if (best < float.MaxValue) return true;
            }
            return false;
        }
    }

    Data _d;

    static int Index(float2 p, float cell, int half, int size)
    {
        double x = Math.Floor(p.x / cell) + half, y = Math.Floor(p.y / cell) + half;
        return x >= 0 && x < size && y >= 0 && y < size ? (int)y * size + (int)x : -1;
    }

    public static int GetPlayableMapCellIndexFromWorldPos(float2 position, int half, int size) => Index(position, 1f, half, size);

    public static int GetRegionIdByPosition(float2 position, int half, int size, NativeArray<int> playableMap)
    {
        int i = Index(position, 1f, half, size);
        return i < 0 || i >= playableMap.Length ? -1 : playableMap[i];
    }

    public float CellSize => _d.Cell;
    public int PlayableMapRealSize => _d.Size;
    public int PlayableMapRealSizeHalf => _d.Half;
    public NativeArray<int> PlayableRealMap => _d.Playable;
    public NativeParallelHashMap<int, Region> Regions => _d.Regions;
    public NativeParallelHashMap<int, RegionLink> Links => _d.Links;
    public FlowField RegionFields => _d.Fields;
    public NativeParallelHashMap<PathKey, FlowFieldKey> RequestKeyToFlowFieldKey => _d.KeyToField;
    public NativeParallelHashMap<int2, int> UniqueIdMap => _d.UniqueIds;
    public NativeParallelMultiHashMap<int, int> RegionUniqueRequestId => _d.RegionToIds;
    public NativeParallelMultiHashMap<int, int> UniqueRequestIdRegion => _d.IdToRegions;
    /// The map never changes by itself; the host may set this to make obstacle maps rebuild.
    public bool HasUpdates { get => _d.Updates; set => _d.Updates = value; }

    public int GetRegionIdByPosition(float2 position) { int i = _d.Index(position); return i < 0 ? -1 : _d.Playable[i]; }
    public int GetAreaIdByRegion(int regionId) => _d.AreaOfRegion(regionId);
    public int GetAreaIdByPosition(float2 position) => _d.AreaOfRegion(GetRegionIdByPosition(position));
    public GlobalMapCellFlags GetFullMapCellValueByPos(float2 position) => _d.FlagsAt(_d.Index(position));

    /// True when no cell on the segment has any of `flags` (and, with areaId > 0, all are in that area).
    public bool GridTraversalCellFlag(float2 from, float2 to, GlobalMapCellFlags flags, int areaId)
    {
        var d = _d;
        return d.Walk(from, to, i => (d.FlagsAt(i) & flags) == 0 && (areaId <= 0 || d.AreaAt(i) == areaId));
    }

    /// True when every cell on the segment is region ground (with sameArea: in the start's area).
    public bool GridTraversalFree(float2 from, float2 to, bool sameArea = false)
    {
        var d = _d;
        int area = sameArea ? GetAreaIdByPosition(from) : 0;
        return d.Walk(from, to, i => d.Free(i, 0) && (!sameArea || d.AreaAt(i) == area));
    }

    public bool GetFirstFreePosition(float2 position, out float2 freePosition, int areaId) => _d.Nearest(position, position, areaId, out freePosition);

    public bool GetFirstFreePositionClosePosition(float2 from, float2 target, out float2 freePosition, int areaId) => _d.Nearest(target, from, areaId, out freePosition);

    /// Points half a cell outside the middle of the left, right, bottom and top sides of
    /// bounds (minX, minZ, maxX, maxZ); each is usable when on region ground (in areaId if > 0).
    public bool4 GetBuildingEdgePoints(float4 bounds, out float2x4 points, out int4 regionIds, out int4 cellIndices, int areaId)
    {
        float m = 0.5f * _d.Cell, mx = (bounds.x + bounds.z) * 0.5f, mz = (bounds.y + bounds.w) * 0.5f;
        points = new(new float2(bounds.x - m, mz), new float2(bounds.z + m, mz), new float2(mx, bounds.y - m), new float2(mx, bounds.w + m));
        regionIds = new(GetRegionIdByPosition(points.c0), GetRegionIdByPosition(points.c1), GetRegionIdByPosition(points.c2), GetRegionIdByPosition(points.c3));
        cellIndices = new(_d.Index(points.c0), _d.Index(points.c1), _d.Index(points.c2), _d.Index(points.c3));
        var d = _d;
        bool Ok(int r) => r > 0 && (areaId <= 0 || d.AreaOfRegion(r) == areaId);
        return new(Ok(regionIds.x), Ok(regionIds.y), Ok(regionIds.z), Ok(regionIds.w));
    }

    /// Host-side: world xz centre of the text cell (column x, row y) given to FromRows.
    public float2 CellCenter(int2 textCell) => _d.Center(textCell.x + _d.OffX, _d.OffY + _d.H - 1 - textCell.y);

    /// Host-side builder. '#' obstacle, ' ' (or past a row's end) no region, anything else ground.
    /// Row 0 is the top (highest z); the text is centred in a square even-sized map centred on the
    /// world origin. Areas = 4-connected ground; regions = areas cut by an 8x8 cell grid, each
    /// 4-connected; links = straight runs where two regions touch.
    public static GlobalMap FromRows(string[] rows, float cellSize = 1f)
    {
        int h = rows.Length, w = 0;
        foreach (var row in rows) w = Math.Max(w, row.Length);
        int size = Math.Max(2, Math.Max(w, h));
        size += size & 1;
        var d = new Data { Size = size, Half = size / 2, Cell = cellSize, H = h, OffX = (size - w) / 2, OffY = (size - h) / 2, Fields = FlowField.Create() };
        int n = size * size;
        var ground = new bool[n];
        d.Flags = new GlobalMapCellFlags[n];
        Array.Fill(d.Flags, Off);
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
            {
                char ch = c < rows[r].Length ? rows[r][c] : ' ';
                int i = (d.OffY + h - 1 - r) * size + c + d.OffX;
                ground[i] = ch != ' ' && ch != '#';
                d.Flags[i] = ch == ' ' ? Off : ch == '#' ? GlobalMapCellFlags.HasUnitsOrObstacle | GlobalMapCellFlags.Unreachable : GlobalMapCellFlags.None;
            }

        int[] area = new int[n], region = new int[n];
        int areas = 0, regions = 0;
        for (int i = 0; i < n; i++)
        {
            if (ground[i] && area[i] == 0) Flood(i, size, area, ++areas, (_, j) => ground[j]);
            if (ground[i] && region[i] == 0) Flood(i, size, region, ++regions, (a, j) => ground[j] && (a % size) / Block == (j % size) / Block && a / size / Block == j / size / Block);
        }

        var min = new int2[regions + 1];
        var max = new int2[regions + 1];
        var cells = new int[regions + 1];
        var areaOf = new int[regions + 1];
        Array.Fill(min, new int2(int.MaxValue));
        Array.Fill(max, new int2(int.MinValue));
        for (int i = 0; i < n; i++)
        {
            int g = region[i];
            if (g == 0) continue;
            var p = new int2(i % size, i / size);
            min[g] = math.min(min[g], p);
            max[g] = math.max(max[g], p);
            cells[g]++;
            areaOf[g] = area[i];
        }

        var links = new List<RegionLink>();
        for (int vertical = 0; vertical < 2; vertical++)
            for (int line = 0; line + 1 < size; line++)
                for (int k = 0; k < size; k++)
                {
                    int At(int kk, int side) => vertical == 1 ? region[kk * size + line + side] : region[(line + side) * size + kk];
                    int a = At(k, 0), b = At(k, 1);
                    if (a <= 0 || b <= 0 || a == b) continue;
                    int k0 = k;
                    while (k + 1 < size && At(k + 1, 0) == a && At(k + 1, 1) == b) k++;
                    links.Add(new RegionLink
                    {
                        direction = vertical == 1 ? RegionLink.Direction.Vertical : RegionLink.Direction.Horizontal,
                        origin = vertical == 1 ? new int2(line + 1, k0) : new int2(k0, line + 1),
                        length = k - k0 + 1,
                        regions = new int2(a, b),
                    });
                }

        var linkLists = new List<int>[regions + 1];
        for (int g = 1; g <= regions; g++) linkLists[g] = new();
        d.Links = new(Math.Max(1, links.Count), Allocator.Persistent);
        for (int l = 0; l < links.Count; l++)
        {
            d.Links.TryAdd(l + 1, links[l]);
            linkLists[links[l].regions.x].Add(l + 1);
            linkLists[links[l].regions.y].Add(l + 1);
        }
        d.Regions = new(Math.Max(1, regions), Allocator.Persistent);
        for (int g = 1; g <= regions; g++)
            d.Regions.TryAdd(g, new Region { regionId = g, areaId = areaOf[g], minBounds = min[g], maxBounds = max[g], cells = cells[g], links = linkLists[g].ToArray() });
        d.Playable = new(region, Allocator.Persistent);
        d.KeyToField = new(64, Allocator.Persistent);
        d.UniqueIds = new(64, Allocator.Persistent);
        d.RegionToIds = new(64, Allocator.Persistent);
        d.IdToRegions = new(64, Allocator.Persistent);
        return new GlobalMap { _d = d };
    }

    static void Flood(int start, int size, int[] label, int id, Func<int, int, bool> canEnter)
    {
        var open = new Stack<int>();
        label[start] = id;
        open.Push(start);
        while (open.Count > 0)
        {
            int i = open.Pop(), x = i % size, y = i / size;
            foreach (int j in new[] { x > 0 ? i - 1 : -1, x + 1 < size ? i + 1 : -1, y > 0 ? i - size : -1, y + 1 < size ? i + size : -1 })
                if (j >= 0 && label[j] == 0 && canEnter(start, j)) { label[j] = id; open.Push(j); }
        }
    }

    public void Dispose()
    {
        if (_d == null) return;
        _d.Fields.Dispose();
        _d.Playable.Dispose();
        _d.Regions.Dispose();
        _d.Links.Dispose();
        _d.KeyToField.Dispose();
        _d.UniqueIds.Dispose();
        _d.RegionToIds.Dispose();
        _d.IdToRegions.Dispose();
    }
}
