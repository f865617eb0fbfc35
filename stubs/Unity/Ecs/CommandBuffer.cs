// Stand-in for Unity.Entities.EntityCommandBuffer: records structural changes and replays them in order on an EntityManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace Unity.Entities;

/// Copies share one command list. Entities it creates are placeholders (negative index) until Playback maps them.
public struct EntityCommandBuffer : IDisposable
{
    sealed class Data { internal readonly List<Action<EntityManager, Dictionary<int, Entity>>> Cmds = new(); internal int Next = -1; internal bool Dead; }
    static class EntityFields<T>
    {
        internal static readonly FieldInfo[] F = typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(f => f.FieldType == typeof(Entity)).ToArray();
    }
    Data _d;
    /// <summary>
    /// The allocator is ignored; commands are closures kept in a managed list.
    /// </summary>
    public EntityCommandBuffer(Allocator allocator) { _d = new(); }
    public void Dispose() { if (_d != null) { _d.Dead = true; _d.Cmds.Clear(); } }

    void Add(Action<EntityManager, Dictionary<int, Entity>> cmd) { lock (_d) _d.Cmds.Add(cmd); }
    Entity Placeholder() { lock (_d) return new Entity { Index = _d.Next-- }; }
    static Entity Map(Entity e, Dictionary<int, Entity> m) => e.Index < 0 && m.TryGetValue(e.Index, out var r) ? r : e;
    static T MapValue<T>(T v, Dictionary<int, Entity> m)
    {
        if (EntityFields<T>.F.Length == 0) return v;
        object o = v;
        foreach (var f in EntityFields<T>.F) f.SetValue(o, Map((Entity)f.GetValue(o), m));
        return (T)o;
    }

    public Entity CreateEntity() { var p = Placeholder(); Add((em, m) => m[p.Index] = em.CreateEntity()); return p; }
    public Entity Instantiate(Entity prefab) { var p = Placeholder(); Add((em, m) => m[p.Index] = em.Instantiate(Map(prefab, m))); return p; }
    public void AddComponent<T>(Entity e) where T : struct => Add((em, m) => em.AddComponent<T>(Map(e, m)));
    public void AddComponent<T>(Entity e, T component) where T : struct, IComponentData => Add((em, m) => em.AddComponentData(Map(e, m), MapValue(component, m)));
    public void SetComponent<T>(Entity e, T component) where T : struct, IComponentData => Add((em, m) => em.SetComponentData(Map(e, m), MapValue(component, m)));
    public void RemoveComponent<T>(Entity e) => Add((em, m) => em.RemoveComponent<T>(Map(e, m)));
    /// Runs the commands in recording order, then empties the buffer.
    public void Playback(EntityManager entityManager)
    {
        Action<EntityManager, Dictionary<int, Entity>>[] cmds;
        // A second Playback replays nothing because the list is emptied here, whereas Unity throws
        // when a single-playback buffer is played back twice.
        lock (_d) { cmds = _d.Cmds.ToArray(); _d.Cmds.Clear(); }
        var map = new Dictionary<int, Entity>();
        foreach (var c in cmds) c(entityManager, map);
    }
    public ParallelWriter AsParallelWriter() => new() { _b = this };

    public struct ParallelWriter
    {
        internal EntityCommandBuffer _b;
        /// <summary>
        /// sortKey is ignored and commands replay in recording order, whereas Unity sorts commands
        /// from parallel writers by sortKey at playback.
        /// </summary>
        public Entity CreateEntity(int sortKey) => _b.CreateEntity();
        public Entity Instantiate(int sortKey, Entity prefab) => _b.Instantiate(prefab);
        public void AddComponent<T>(int sortKey, Entity e) where T : struct, IComponentData => _b.AddComponent<T>(e);
        public void AddComponent<T>(int sortKey, Entity e, T component) where T : struct, IComponentData => _b.AddComponent(e, component);
        public void SetComponent<T>(int sortKey, Entity e, T component) where T : struct, IComponentData => _b.SetComponent(e, component);
        public void RemoveComponent<T>(int sortKey, Entity e) => _b.RemoveComponent<T>(e);
    }
}
