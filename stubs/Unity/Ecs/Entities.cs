// Stand-in for Unity.Entities storage: entities in one chunk per archetype with column arrays, queries, handles, buffers, blobs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace Unity.Entities;

public interface IComponentData { }
public interface IBufferElementData { }
/// Tag: entities with it are skipped by queries; Instantiate drops it.
public struct Prefab : IComponentData { }

public struct Entity : IEquatable<Entity>, IComparable<Entity>
{
    public int Index, Version;
    public static Entity Null => default;
    public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
    public static bool operator !=(Entity a, Entity b) => !(a == b);
    public bool Equals(Entity o) => this == o;
    public override bool Equals(object o) => o is Entity e && this == e;
    public override int GetHashCode() => Index * 397 ^ Version;
    public int CompareTo(Entity o) => Index != o.Index ? Index.CompareTo(o.Index) : Version.CompareTo(o.Version);
    public override string ToString() => $"Entity({Index}:{Version})";
}

public struct ComponentType
{
    internal Type T; internal bool Excl;
    /// <summary>
    /// No access mode is recorded, so ReadOnly and ReadWrite give equal values and writes through
    /// read-only access are never blocked.
    /// </summary>
    public static ComponentType ReadOnly<T>() => new() { T = typeof(T) };
    public static ComponentType ReadWrite<T>() => new() { T = typeof(T) };
    public static implicit operator ComponentType(Type type) => new() { T = type };
    public override string ToString() => (Excl ? "Exclude " : "") + T.Name;
}

public enum EntityQueryOptions { Default = 0 }

public class EntityQueryDesc
{
    public ComponentType[] All = Array.Empty<ComponentType>(), Any = Array.Empty<ComponentType>(), None = Array.Empty<ComponentType>();
    public EntityQueryOptions Options;
}

abstract class Column
{
    internal abstract void Resize(int n);
    internal abstract void Init(int row);
    internal abstract void CopyTo(int from, Column to, int row, bool deep);
    internal abstract void Move(int from, int to);
}

class Column<T> : Column
{
    internal T[] A;
    internal Column(int cap) { A = new T[cap]; }
    internal override void Resize(int n) => Array.Resize(ref A, n);
    internal override void Init(int row) => A[row] = default;
    internal override void CopyTo(int from, Column to, int row, bool deep) => ((Column<T>)to).A[row] = deep ? Clone(A[from]) : A[from];
    internal override void Move(int from, int to) { A[to] = A[from]; A[from] = default; }
    protected virtual T Clone(T v) => v;
}

sealed class BufferColumn<T> : Column<DynamicBuffer<T>> where T : struct
{
    internal BufferColumn(int cap) : base(cap) { }
    internal override void Init(int row) => A[row] = new(new Buf<T>());
    protected override DynamicBuffer<T> Clone(DynamicBuffer<T> v)
    {
        var b = new Buf<T>(); b.Reserve(v.B.N); Array.Copy(v.B.A, b.A, v.B.N); b.N = v.B.N;
        return new(b);
    }
}

/// <summary>
/// There is one chunk per archetype, and its arrays double as rows are added, so an archetype never
/// spans several chunks as it does in Unity with its fixed-size chunks.
/// </summary>
sealed class Chunk
{
    internal readonly Dictionary<Type, Column> Cols = new();
    internal Entity[] Ents = new Entity[8];
    internal int Count;
    internal Chunk(Type[] types)
    {
        foreach (var t in types)
            Cols[t] = (Column)Activator.CreateInstance(
                (typeof(IBufferElementData).IsAssignableFrom(t) ? typeof(BufferColumn<>) : typeof(Column<>)).MakeGenericType(t),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Ents.Length }, null);
    }
    internal int AddRow(Entity e)
    {
        if (Count == Ents.Length) { Array.Resize(ref Ents, Count * 2); foreach (var c in Cols.Values) c.Resize(Count * 2); }
        Ents[Count] = e;
        foreach (var c in Cols.Values) c.Init(Count);
        return Count++;
    }
    /// Swaps the last row into the hole; returns the entity that moved (Null if none).
    internal Entity RemoveRow(int row)
    {
        int last = --Count;
        foreach (var c in Cols.Values) c.Move(last, row);
        var moved = last != row ? Ents[last] : Entity.Null;
        Ents[row] = Ents[last]; Ents[last] = default;
        return moved;
    }
}

public sealed class EntityManager
{
    sealed class Rec { internal Chunk C; internal int Row, Ver; }
    readonly List<Rec> _recs = new() { new Rec() };
    readonly Stack<int> _free = new();
    readonly Dictionary<string, Chunk> _byKey = new();
    internal readonly List<Chunk> Chunks = new();
    /// <summary>
    /// Only system updates raise this. No chunk keeps a change or order version, so nothing here
    /// filters by version.
    /// </summary>
    internal uint GlobalVersion = 1;
    public World World { get; }
    internal EntityManager(World world) { World = world; }

    Chunk GetChunk(IEnumerable<Type> types)
    {
        var arr = types.Distinct().OrderBy(t => t.AssemblyQualifiedName, StringComparer.Ordinal).ToArray();
        var key = string.Join("|", arr.Select(t => t.AssemblyQualifiedName));
        if (!_byKey.TryGetValue(key, out var c)) { _byKey[key] = c = new Chunk(arr); Chunks.Add(c); }
        return c;
    }
    Rec R(Entity e) => Exists(e) ? _recs[e.Index] : throw new ArgumentException($"{e} does not exist");
    Column<V> Col<V>(Entity e, Type key, out int row)
    {
        var r = R(e); row = r.Row;
        return r.C.Cols.TryGetValue(key, out var c) ? (Column<V>)c : throw new ArgumentException($"{e} has no {key.Name}");
    }
    Entity Place(Chunk c)
    {
        int i = _free.Count > 0 ? _free.Pop() : _recs.Count;
        if (i == _recs.Count) _recs.Add(new Rec());
        var r = _recs[i]; r.Ver++; r.C = c;
        var e = new Entity { Index = i, Version = r.Ver };
        r.Row = c.AddRow(e);
        return e;
    }
    void Unplace(Rec r)
    {
        var moved = r.C.RemoveRow(r.Row);
        if (moved != Entity.Null) _recs[moved.Index].Row = r.Row;
        r.C = null;
    }
    void MoveTo(Entity e, IEnumerable<Type> types)
    {
        var r = R(e); var old = r.C; int oldRow = r.Row;
        var nc = GetChunk(types);
        if (nc == old) return;
        int row = nc.AddRow(e);
        foreach (var (t, col) in old.Cols)
            if (nc.Cols.TryGetValue(t, out var dst)) col.CopyTo(oldRow, dst, row, false);
        Unplace(r);
        r.C = nc; r.Row = row;
    }

    public bool Exists(Entity e) => e.Index > 0 && e.Index < _recs.Count && _recs[e.Index].C != null && _recs[e.Index].Ver == e.Version;
    public Entity CreateEntity(params ComponentType[] types) => Place(GetChunk(types.Select(t => t.T)));
    public Entity Instantiate(Entity prefab)
    {
        var src = R(prefab);
        // Only this one entity is copied, and its Entity fields still point at the originals;
        // Unity also instantiates every entity in a LinkedEntityGroup and remaps references within
        // that group.
        var c = GetChunk(src.C.Cols.Keys.Where(t => t != typeof(Prefab)));
        var e = Place(c);
        int row = _recs[e.Index].Row;
        foreach (var (t, col) in src.C.Cols)
            if (c.Cols.TryGetValue(t, out var dst)) col.CopyTo(src.Row, dst, row, true);
        return e;
    }
    public bool HasComponent<T>(Entity e) => Exists(e) && _recs[e.Index].C.Cols.ContainsKey(typeof(T));
    public void AddComponent<T>(Entity e) where T : struct { if (!HasComponent<T>(e)) MoveTo(e, R(e).C.Cols.Keys.Append(typeof(T))); }
    public void AddComponentData<T>(Entity e, T value) where T : struct, IComponentData { AddComponent<T>(e); SetComponentData(e, value); }
    public void RemoveComponent<T>(Entity e) { if (HasComponent<T>(e)) MoveTo(e, R(e).C.Cols.Keys.Where(t => t != typeof(T))); }
    public T GetComponentData<T>(Entity e) where T : struct, IComponentData => Col<T>(e, typeof(T), out int row).A[row];
    public void SetComponentData<T>(Entity e, T value) where T : struct, IComponentData => Col<T>(e, typeof(T), out int row).A[row] = value;
    public DynamicBuffer<T> GetBuffer<T>(Entity e) where T : struct, IBufferElementData => Col<DynamicBuffer<T>>(e, typeof(T), out int row).A[row];
    public EntityQuery CreateEntityQuery(params ComponentType[] types) =>
        new(this, new[] { new EntityQueryDesc { All = types.Where(t => !t.Excl).ToArray(), None = types.Where(t => t.Excl).ToArray() } });
    public EntityQuery CreateEntityQuery(params EntityQueryDesc[] descs) => new(this, descs);
}

/// Matches a chunk if any desc matches: every All, at least one Any (when given), no None, no Prefab unless asked.
public class EntityQuery
{
    readonly EntityManager _em; readonly EntityQueryDesc[] _d;
    internal EntityQuery(EntityManager em, EntityQueryDesc[] d) { _em = em; _d = d; }
    bool Matches(Chunk c) => _d.Any(d =>
        !c.Cols.ContainsKey(typeof(Prefab))
        && d.All.All(t => c.Cols.ContainsKey(t.T)) && (d.Any.Length == 0 || d.Any.Any(t => c.Cols.ContainsKey(t.T)))
        && !d.None.Any(t => c.Cols.ContainsKey(t.T)));
    internal List<Chunk> MatchingChunks() => _em.Chunks.Where(c => c.Count > 0 && Matches(c)).ToList();
    public int CalculateEntityCount() => MatchingChunks().Sum(c => c.Count);
    public int CalculateEntityCountWithoutFiltering() => CalculateEntityCount();
    public bool IsEmpty => CalculateEntityCount() == 0;
    public bool IsEmptyIgnoreFilter => IsEmpty;
    /// <summary>
    /// Sets no filter, so every matching chunk is still returned; Unity's order-version filter
    /// skips chunks whose entities were not added, removed or moved.
    /// </summary>
    public void SetOrderVersionFilter() { }
    public NativeArray<Entity> ToEntityArray(Allocator allocator)
    {
        var a = MatchingChunks().SelectMany(c => c.Ents.Take(c.Count)).ToArray();
        return new(a, 0, a.Length);
    }
    public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct, IComponentData
    {
        var a = MatchingChunks().SelectMany(c => ((Column<T>)c.Cols[typeof(T)]).A.Take(c.Count)).ToArray();
        return new(a, 0, a.Length);
    }
    public Entity GetSingletonEntity()
    {
        var a = ToEntityArray(Allocator.Temp);
        return a.Length == 1 ? a[0] : throw new InvalidOperationException($"Singleton query needs exactly one entity, found {a.Length}");
    }
    public T GetSingleton<T>() where T : struct, IComponentData => _em.GetComponentData<T>(GetSingletonEntity());
    public void Dispose() { }
}

public struct EntityTypeHandle { }
/// <summary>
/// Handles carry no type data and Update does nothing; chunk access looks up columns by T alone.
/// </summary>
public struct ComponentTypeHandle<T> where T : struct, IComponentData { public void Update(SystemBase system) { } }
public struct BufferTypeHandle<T> where T : struct, IBufferElementData { }

public struct ArchetypeChunk
{
    internal Chunk C;
    public int Count => C.Count;
    public NativeArray<Entity> GetNativeArray(EntityTypeHandle handle) => new(C.Ents, 0, C.Count);
    /// A write-back view of the chunk's column; default (Length 0) when the chunk lacks T.
    public NativeArray<T> GetNativeArray<T>(ComponentTypeHandle<T> handle) where T : struct, IComponentData =>
        C.Cols.TryGetValue(typeof(T), out var c) ? new(((Column<T>)c).A, 0, C.Count) : default;
    public bool Has<T>(ComponentTypeHandle<T> handle) where T : struct, IComponentData => C.Cols.ContainsKey(typeof(T));
    public bool Has<T>(BufferTypeHandle<T> handle) where T : struct, IBufferElementData => C.Cols.ContainsKey(typeof(T));
}

public struct ComponentDataFromEntity<T> where T : struct, IComponentData
{
    internal EntityManager Em;
    public T this[Entity entity] { get => Em.GetComponentData<T>(entity); set => Em.SetComponentData(entity, value); }
    public bool HasComponent(Entity entity) => Em.HasComponent<T>(entity);
}

public struct BufferFromEntity<T> where T : struct, IBufferElementData
{
    internal EntityManager Em;
    public DynamicBuffer<T> this[Entity entity] => Em.GetBuffer<T>(entity);
    public bool HasComponent(Entity entity) => Em.HasComponent<T>(entity);
}

public struct DynamicBuffer<T> : IEnumerable<T> where T : struct
{
    internal Buf<T> B;
    internal DynamicBuffer(Buf<T> b) { B = b; }
    public T this[int index] { get => B.At(index); set => B.At(index) = value; }
    public NativeArray<T> AsNativeArray() => new(B.A, 0, B.N);
    public IEnumerator<T> GetEnumerator() => AsNativeArray().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public struct BlobAssetReference<T> where T : struct
{
    sealed class Box { internal T V; }
    Box _b;
    public static BlobAssetReference<T> Create(T value) => new() { _b = new Box { V = value } };
    public ref T Value => ref _b.V;
    public bool IsCreated => _b != null;
}

public struct BlobArray<T> where T : struct
{
    T[] _a;
    public int Length => _a?.Length ?? 0;
    public ref T this[int index] => ref _a[index];
}
