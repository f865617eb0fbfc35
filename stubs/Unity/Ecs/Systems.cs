// Stand-in for Unity.Entities worlds and systems: creation, run gating, ordered groups, singletons and handles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Core;
using Unity.Jobs;

namespace Unity.Entities;

[AttributeUsage(AttributeTargets.Class)] public sealed class DisableAutoCreationAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Class)]
public sealed class UpdateInGroupAttribute : Attribute { public Type GroupType { get; } public UpdateInGroupAttribute(Type groupType) { GroupType = groupType; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class UpdateBeforeAttribute : Attribute { public Type SystemType { get; } public UpdateBeforeAttribute(Type systemType) { SystemType = systemType; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class UpdateAfterAttribute : Attribute { public Type SystemType { get; } public UpdateAfterAttribute(Type systemType) { SystemType = systemType; } }

public class World : IDisposable
{
    readonly List<ComponentSystemBase> _systems = new();
    TimeData _time;
    public World(string name) { Name = name; EntityManager = new EntityManager(this); IsCreated = true; }
    public string Name { get; }
    public bool IsCreated { get; private set; }
    public EntityManager EntityManager { get; }
    public static World DefaultGameObjectInjectionWorld { get; set; }
    public IReadOnlyList<ComponentSystemBase> Systems => _systems;
    public ref readonly TimeData Time => ref _time;
    public void SetTime(TimeData time) => _time = time;
    public ComponentSystemBase GetOrCreateSystem(Type type)
    {
        var s = GetExistingSystem(type);
        if (s != null) return s;
        s = (ComponentSystemBase)Activator.CreateInstance(type, true);
        s.World = this;
        _systems.Add(s);
        s.Create();
        return s;
    }
    public T GetExistingSystem<T>() where T : ComponentSystemBase => (T)GetExistingSystem(typeof(T));
    /// <summary>
    /// Falls back to the first system that is an instance of the type, such as a subclass, whereas
    /// Unity matches the exact type only.
    /// </summary>
    public ComponentSystemBase GetExistingSystem(Type type) => _systems.Find(s => s.GetType() == type) ?? _systems.Find(type.IsInstanceOfType);
    /// Updates, in creation order, every group that no group has in its update list.
    public void Update()
    {
        var groups = _systems.OfType<ComponentSystemGroup>().ToList();
        foreach (var g in groups.Where(g => !groups.Any(p => p.Systems.Contains(g)))) g.Update();
    }
    public void Dispose()
    {
        foreach (var s in Enumerable.Reverse(_systems.ToList()))
            try { s.Destroy(); } catch (Exception e) { Console.Error.WriteLine($"{s.GetType().Name}.OnDestroy: {e}"); }
        _systems.Clear();
        IsCreated = false;
        if (DefaultGameObjectInjectionWorld == this) DefaultGameObjectInjectionWorld = null;
    }
}

public abstract class ComponentSystemBase
{
    readonly List<EntityQuery> _required = new();
    readonly Dictionary<Type, EntityQuery> _single = new();
    bool _running;
    public World World { get; internal set; }
    public EntityManager EntityManager => World.EntityManager;
    public bool Enabled { get; set; } = true;
    public ref readonly TimeData Time => ref World.Time;
    public uint LastSystemVersion { get; private set; }

    internal void Create() => OnCreate();
    internal void Destroy() { StopRunning(); OnDestroy(); }
    void StopRunning() { if (_running) { _running = false; OnStopRunning(); } }
    /// <summary>
    /// Only queries added by RequireSingletonForUpdate gate updates, so a system with none always
    /// runs; Unity also skips a system whose GetEntityQuery queries are all empty.
    /// </summary>
    public bool ShouldRunSystem() => _required.All(q => !q.IsEmpty);
    /// Exceptions propagate; a group catches them per child.
    public void Update()
    {
        if (!Enabled || !ShouldRunSystem()) { StopRunning(); return; }
        if (!_running) { _running = true; OnStartRunning(); }
        try { OnUpdate(); } finally { LastSystemVersion = ++EntityManager.GlobalVersion; }
    }
    protected virtual void OnCreate() { }
    protected virtual void OnCreateForCompiler() { }
    protected virtual void OnDestroy() { }
    protected virtual void OnStartRunning() { }
    protected virtual void OnStopRunning() { }
    protected abstract void OnUpdate();

    EntityQuery Single<T>() => _single.TryGetValue(typeof(T), out var q) ? q : _single[typeof(T)] = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>());
    public T GetSingleton<T>() where T : struct, IComponentData => Single<T>().GetSingleton<T>();
    public Entity GetSingletonEntity<T>() => Single<T>().GetSingletonEntity();
    public bool HasSingleton<T>() where T : struct, IComponentData => !Single<T>().IsEmpty;
    public void RequireSingletonForUpdate<T>() => _required.Add(Single<T>());
    protected EntityQuery GetEntityQuery(params ComponentType[] componentTypes) => EntityManager.CreateEntityQuery(componentTypes);
    protected EntityQuery GetEntityQuery(params EntityQueryDesc[] queryDesc) => EntityManager.CreateEntityQuery(queryDesc);
    /// <summary>
    /// These handles and the lookups on SystemBase ignore isReadOnly, so writes through read-only
    /// access are not blocked as they would be by Unity's safety checks.
    /// </summary>
    public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) where T : struct, IComponentData => default;
    public BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly = false) where T : struct, IBufferElementData => default;
    public EntityTypeHandle GetEntityTypeHandle() => default;
}

public abstract class SystemBase : ComponentSystemBase
{
    public JobHandle Dependency { get; set; }
    public ComponentDataFromEntity<T> GetComponentDataFromEntity<T>(bool isReadOnly = false) where T : struct, IComponentData => new() { Em = EntityManager };
    public BufferFromEntity<T> GetBufferFromEntity<T>(bool isReadOnly = false) where T : struct, IBufferElementData => new() { Em = EntityManager };
}

public class ComponentSystemGroup : SystemBase
{
    readonly List<ComponentSystemBase> _list = new();
    bool _dirty;
    public IReadOnlyList<ComponentSystemBase> Systems => _list;
    public void AddSystemToUpdateList(ComponentSystemBase system) { if (system != null && !_list.Contains(system)) { _list.Add(system); _dirty = true; } }

    /// Stable topological sort by members' UpdateBefore/UpdateAfter naming other members; on a cycle the rest keep list order.
    public void SortSystems()
    {
        _dirty = false;
        int n = _list.Count;
        var succ = Enumerable.Range(0, n).Select(_ => new List<int>()).ToArray();
        var indeg = new int[n];
        void Edge(int a, int b) { if (a != b && b >= 0 && a >= 0) { succ[a].Add(b); indeg[b]++; } }
        int Find(Type t) => _list.FindIndex(s => s.GetType() == t);
        for (int i = 0; i < n; i++)
        {
            var t = _list[i].GetType();
            foreach (var a in t.GetCustomAttributes<UpdateBeforeAttribute>(true)) Edge(i, Find(a.SystemType));
            foreach (var a in t.GetCustomAttributes<UpdateAfterAttribute>(true)) Edge(Find(a.SystemType), i);
        }
        var done = new bool[n];
        var order = new List<ComponentSystemBase>();
        while (order.Count < n)
        {
            int pick = -1;
            for (int i = 0; i < n && pick < 0; i++) if (!done[i] && indeg[i] == 0) pick = i;
            if (pick < 0) { pick = Array.IndexOf(done, false); Console.Error.WriteLine($"{GetType().Name}: ordering cycle at {_list[pick].GetType().Name}"); }
            done[pick] = true; order.Add(_list[pick]);
            foreach (var j in succ[pick]) indeg[j]--;
        }
        _list.Clear(); _list.AddRange(order);
    }

    protected override void OnUpdate()
    {
        if (_dirty) SortSystems();
        foreach (var s in _list.ToArray())
            try { s.Update(); }
            catch (Exception e) { Console.Error.WriteLine($"{s.GetType().Name}: {e}"); }
    }
}
