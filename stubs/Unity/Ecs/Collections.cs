// Stand-in for Unity.Collections: managed-array-backed native containers; copies share one backing object, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Collections;

public enum Allocator { Temp, TempJob, Persistent }
public enum NativeArrayOptions { ClearMemory }
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

/// A view (array, offset, length): chunk columns hand these out so that job writes land in storage.
public struct NativeArray<T> : IEnumerable<T>, IDisposable where T : struct
{
    internal T[] _a; internal int _o, _n;
    internal NativeArray(T[] a, int offset, int length) { _a = a; _o = offset; _n = length; }
    /// <summary>
    /// The allocator and options are ignored in this stub, and storage is a zeroed managed array.
    /// Unity instead allocates unmanaged memory from the named allocator.
    /// </summary>
    public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) : this(new T[length], 0, length) { }
    public NativeArray(T[] source, Allocator allocator) : this((T[])source.Clone(), 0, source.Length) { }
    public T this[int index]
    {
        get => (uint)index < (uint)_n ? _a[_o + index] : throw new IndexOutOfRangeException($"{index} of {_n}");
        set { if ((uint)index >= (uint)_n) throw new IndexOutOfRangeException($"{index} of {_n}"); _a[_o + index] = value; }
    }
    public int Length => _n;
    public bool IsCreated => _a != null;
    /// <summary>
    /// Only this copy loses its storage here, and other copies or views keep using the same array.
    /// In Unity, disposing invalidates every copy.
    /// </summary>
    public void Dispose() { _a = null; _n = 0; }
    public IEnumerator<T> GetEnumerator() { for (int i = 0; i < _n; i++) yield return _a[_o + i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public struct NativeKeyValueArrays<TKey, TValue> : IDisposable where TKey : struct where TValue : struct
{
    public NativeArray<TKey> Keys;
    public NativeArray<TValue> Values;
    public void Dispose() { Keys.Dispose(); Values.Dispose(); }
}

/// Growable array shared by NativeList and DynamicBuffer copies.
internal sealed class Buf<T> where T : struct
{
    internal T[] A = new T[8]; internal int N; internal bool Dead;
    internal void Reserve(int c) { if (c > A.Length) Array.Resize(ref A, Math.Max(c, A.Length * 2)); }
    internal int Add(T v) { Reserve(N + 1); A[N] = v; return N++; }
    internal ref T At(int i) { if ((uint)i >= (uint)N) throw new IndexOutOfRangeException($"{i} of {N}"); return ref A[i]; }
}

public struct NativeList<T> : IEnumerable<T>, IDisposable where T : unmanaged
{
    Buf<T> _b;
    public NativeList(int initialCapacity, Allocator allocator) { _b = new(); _b.Reserve(initialCapacity); }
    public T this[int index] { get => _b.At(index); set => _b.At(index) = value; }
    public bool IsCreated => _b != null && !_b.Dead;
    public int Capacity { get => _b.A.Length; set => _b.Reserve(value); }
    public int Length { get => _b.N; set { _b.Reserve(value); if (value < _b.N) Array.Clear(_b.A, value, _b.N - value); _b.N = value; } }
    public void Add(in T value) => _b.Add(value);
    public void Clear() { Array.Clear(_b.A, 0, _b.N); _b.N = 0; }
    public void Dispose() { if (_b != null) { _b.Dead = true; _b.N = 0; } }
    /// <summary>
    /// The view covers the backing array as it is now, so a later Add that regrows the list leaves
    /// the view reading the old array. Unity invalidates the alias instead.
    /// </summary>
    public NativeArray<T> AsArray() => new(_b.A, 0, _b.N);
    public ParallelWriter AsParallelWriter() => new() { _b = _b };
    public IEnumerator<T> GetEnumerator() => AsArray().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// AddNoResize grows the buffer when it is full in this stub. Unity's never grows and fails
    /// once capacity is reached.
    /// </summary>
    public struct ParallelWriter { internal Buf<T> _b; public void AddNoResize(T value) { lock (_b) _b.Add(value); } }
}

public struct NativeQueue<T> : IDisposable where T : unmanaged
{
    internal sealed class Box : Queue<T> { internal bool Dead; }
    Box _q;
    public NativeQueue(Allocator allocator) { _q = new(); }
    public int Count => _q.Count;
    public bool IsCreated => _q != null && !_q.Dead;
    public void Enqueue(T value) => _q.Enqueue(value);
    public T Dequeue() => _q.Dequeue();
    public bool TryDequeue(out T item) => _q.TryDequeue(out item);
    public void Dispose() { if (_q != null) { _q.Dead = true; _q.Clear(); } }
}

public struct NativeParallelHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
{
    internal sealed class Box : Dictionary<TKey, TValue> { internal bool Dead; internal int Cap; }
    Box _d;
    public NativeParallelHashMap(int capacity, Allocator allocator) { _d = new() { Cap = capacity }; }
    public TValue this[TKey key]
    {
        get => _d.TryGetValue(key, out var v) ? v : throw new ArgumentException($"Key {key} not present");
        set => _d[key] = value;
    }
    public bool IsCreated => _d != null && !_d.Dead;
    public int Count() => _d.Count;
    public int Capacity { get => Math.Max(_d.Cap, _d.Count); set => _d.Cap = Math.Max(value, _d.Count); }
    public bool TryAdd(TKey key, TValue item) => _d.TryAdd(key, item);
    public bool TryGetValue(TKey key, out TValue item) => _d.TryGetValue(key, out item);
    public bool Remove(TKey key) => _d.Remove(key);
    public void Clear() => _d.Clear();
    public void Dispose() { if (_d != null) { _d.Dead = true; _d.Clear(); } }
    public NativeArray<TKey> GetKeyArray(Allocator allocator) => new(_d.Keys.ToArray(), 0, _d.Count);
    public NativeArray<TValue> GetValueArray(Allocator allocator) => new(_d.Values.ToArray(), 0, _d.Count);
    public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator) => new() { Keys = GetKeyArray(allocator), Values = GetValueArray(allocator) };
    public ParallelWriter AsParallelWriter() => new() { _d = _d };
    /// <summary>
    /// The writer adds past the set capacity here. Unity's parallel writer does not resize and
    /// fails when the map is full.
    /// </summary>
    public struct ParallelWriter { internal Box _d; public bool TryAdd(TKey key, TValue item) { lock (_d) return _d.TryAdd(key, item); } }
}

public struct NativeParallelMultiHashMapIterator<TKey> where TKey : struct { internal TKey Key; internal int Next; }

/// Values per key in insertion order; Remove(iterator) leaves a hole so iteration in progress stays valid.
public struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
{
    internal sealed class Slots : List<(TValue v, bool live)> { internal int Live; }
    internal sealed class Box : Dictionary<TKey, Slots> { internal bool Dead; internal int Cap, N; }
    Box _d;
    public NativeParallelMultiHashMap(int capacity, Allocator allocator) { _d = new() { Cap = capacity }; }
    public bool IsCreated => _d != null && !_d.Dead;
    public int Capacity { get => Math.Max(_d.Cap, _d.N); set => _d.Cap = Math.Max(value, _d.N); }
    public void Add(TKey key, TValue item) => AddTo(_d, key, item);
    static void AddTo(Box d, TKey key, TValue item)
    {
        if (!d.TryGetValue(key, out var s)) d[key] = s = new();
        s.Add((item, true)); s.Live++; d.N++;
    }
    public bool ContainsKey(TKey key) => _d.ContainsKey(key);
    public int Remove(TKey key) { if (!_d.Remove(key, out var s)) return 0; _d.N -= s.Live; return s.Live; }
    public void Remove(NativeParallelMultiHashMapIterator<TKey> it)
    {
        if (!_d.TryGetValue(it.Key, out var s) || it.Next < 1 || !s[it.Next - 1].live) return;
        s[it.Next - 1] = (default, false); s.Live--; _d.N--;
        if (s.Live == 0) _d.Remove(it.Key);
    }
    public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
    {
        it = new() { Key = key };
        return TryGetNextValue(out item, ref it);
    }
    public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
    {
        item = default;
        if (!_d.TryGetValue(it.Key, out var s)) return false;
        // Values for a key come back oldest first here. Unity hands back the most recently added
        // value first.
        while (it.Next < s.Count) { var e = s[it.Next++]; if (e.live) { item = e.v; return true; } }
        return false;
    }
    public void Clear() { _d.Clear(); _d.N = 0; }
    public void Dispose() { if (_d != null) { _d.Dead = true; Clear(); } }
    public ParallelWriter AsParallelWriter() => new() { _d = _d };
    public struct ParallelWriter { internal Box _d; public void Add(TKey key, TValue item) { lock (_d) AddTo(_d, key, item); } }
}

public struct NativeParallelHashSet<T> : IDisposable where T : unmanaged, IEquatable<T>
{
    internal sealed class Box : HashSet<T> { internal bool Dead; internal int Cap; }
    Box _s;
    public NativeParallelHashSet(int capacity, Allocator allocator) { _s = new() { Cap = capacity }; }
    public bool IsCreated => _s != null && !_s.Dead;
    public int Capacity { get => Math.Max(_s.Cap, _s.Count); set => _s.Cap = Math.Max(value, _s.Count); }
    public bool Add(T item) => _s.Add(item);
    public bool Contains(T item) => _s.Contains(item);
    public void Clear() => _s.Clear();
    public void Dispose() { if (_s != null) { _s.Dead = true; _s.Clear(); } }
    public ParallelWriter AsParallelWriter() => new() { _s = _s };
    public struct ParallelWriter { internal Box _s; public bool Add(T item) { lock (_s) return _s.Add(item); } }
}
