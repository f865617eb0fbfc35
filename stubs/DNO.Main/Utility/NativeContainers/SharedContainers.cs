// Stand-in for the game's shared native containers: registry by singleton/tracker type, research and skills containers.
using System;
using System.Collections.Generic;
using Components.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using static Utility.EnumsStorage;

namespace Utility.NativeContainers;

/// One persistent queue per tracker type (created on first use unless registered). Dependencies pass through.
public static class SharedNativeQueue<T> where T : unmanaged
{
    static readonly Dictionary<Type, NativeQueue<T>> Queues = new();

    public static void Register<TTracker>(NativeQueue<T> queue) => Queues[typeof(TTracker)] = queue;

    public static JobHandle Get<TTracker>(JobHandle dependency, ref NativeQueue<T> queue)
    {
        if (!Queues.TryGetValue(typeof(TTracker), out var q) || !q.IsCreated) Queues[typeof(TTracker)] = q = new(Allocator.Persistent);
        queue = q;
        return dependency;
    }

    public static void AddDependency<TTracker>(JobHandle dependency) { }
}

/// Containers registered by the world builder under their singleton type. Jobs run at once, so
/// dependencies pass through.
public static class SharedNativeContainersUtility
{
    static readonly Dictionary<Type, object> Containers = new();

    public static void Register<TSingleton>(object container) => Containers[typeof(TSingleton)] = container;

    public static TContainer GetContainer<TContainer, TSingleton>(SystemBase system) =>
        Containers.TryGetValue(typeof(TSingleton), out var c) && c is TContainer t
            ? t : throw new InvalidOperationException($"No {typeof(TContainer).Name} registered for {typeof(TSingleton).Name}.");

    public static JobHandle GetReadDependency<TSingleton>(SystemBase system, JobHandle dependency) => dependency;
    public static JobHandle GetWriteDependency<TSingleton>(SystemBase system, JobHandle dependency) => dependency;
    public static void AddReadDependency<TSingleton>(SystemBase system, JobHandle dependency) { }
    public static void AddWriteDependency<TSingleton>(SystemBase system, JobHandle dependency) { }
}

public readonly struct SharedNativeHandler<T>
{
    public SharedNativeHandler(T container) => Container = container;
    public T Container { get; }
}

public struct ResearchContainer
{
    /// Pickables dropped on death, by ObjectId.
    public NativeParallelMultiHashMap<int, PickableSpawnData> PickableSpawnDataMap;
    public static ResearchContainer Create() => new() { PickableSpawnDataMap = new(16, Allocator.Persistent) };
    public void Dispose() => PickableSpawnDataMap.Dispose();
}

/// Per-entity skills: the enabled-skill mask and one settings struct per skill type (HealerSkill, ...).
/// Class-backed: copies share the data.
public struct SkillsContainer
{
    sealed class Data
    {
        public readonly Dictionary<Entity, UnitSkillType> Masks = new();
        public readonly Dictionary<(Entity, Type), object> Settings = new();
    }
    Data _d;

    public static SkillsContainer Create() => new() { _d = new() };

    /// Host-side: gives the entity the settings `data` for the skill bits in `skills` and enables
    /// (or disables) those bits.
    public void SetSkill<T>(Entity entity, UnitSkillType skills, T data, bool enabled = true) where T : struct
    {
        _d.Settings[(entity, typeof(T))] = data;
        var m = Mask(entity);
        _d.Masks[entity] = enabled ? m | skills : m & ~skills;
    }

    internal UnitSkillType Mask(Entity entity) => _d != null && _d.Masks.TryGetValue(entity, out var m) ? m : UnitSkillType.None;

    internal bool TryGet<T>(Entity entity, out T data)
    {
        if (_d != null && _d.Settings.TryGetValue((entity, typeof(T)), out var o)) { data = (T)o; return true; }
        data = default;
        return false;
    }
}
