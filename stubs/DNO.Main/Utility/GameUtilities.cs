// Stand-in for the game's per-job helpers: skill lookups, research base data, tower places, wave target, thread random.
using System;
using System.Collections.Generic;
using Components;
using Components.RawComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Random = Unity.Mathematics.Random;
using Unity.Transforms;
using Utility.NativeContainers;
using static Utility.EnumsStorage;

namespace Utility;

public struct SkillsUtility
{
    SkillsContainer _c;
    public static SkillsUtility InitializeRead(SystemBase system, SkillsContainer container) => new() { _c = container };
    public bool HasEnabledSkill(Entity entity, UnitSkillType skill) => skill != 0 && (_c.Mask(entity) & skill) == skill;
    public void GetEnabledSkillsMask(Entity entity, ref UnitSkillType mask) => mask = _c.Mask(entity);
    /// Leaves `data` as it is when the entity has no settings of type T.
    public void GetSkillData<T>(Entity entity, ref T data) where T : struct { if (_c.TryGet(entity, out T d)) data = d; }
}

/// The `out` call form (ref and out cannot overload).
public static class SkillsUtilityOutForm
{
    public static void GetSkillData<T>(this SkillsUtility utility, Entity entity, out T data) where T : struct
    {
        data = default;
        utility.GetSkillData(entity, ref data);
    }
}

/// A base component may implement this to hand its data to ResearchAffectUtility; otherwise its
/// BlobAssetReference<TData> field is read.
public interface IResearchBase<TData> { TData GetBaseData(); }

/// Base data of an entity's TBase component. No research levels are modelled, so the data is the
/// base data and the max-health multiplier is 1.
public struct ResearchAffectUtility<TAffect, TBase, TData> where TAffect : struct, IComponentData where TBase : struct, IComponentData where TData : struct
{
    static readonly Func<TBase, TData> Read = MakeReader();
    ComponentDataFromEntity<TBase> _base;

    public static ResearchAffectUtility<TAffect, TBase, TData> Get(SystemBase system) => new() { _base = system.GetComponentDataFromEntity<TBase>(true) };
    public bool HasBaseComponent(Entity entity) => _base.HasComponent(entity);
    public TData GetData(Entity entity) => _base.HasComponent(entity) ? Read(_base[entity]) : default;
    public DataHolder GetDataHolder(Entity entity) => new() { Data = GetData(entity) };

    public struct DataHolder
    {
        public TData Data;
        public float GetMaxHealthMultiplier() => 1f;
    }

    static Func<TBase, TData> MakeReader()
    {
        if (typeof(IResearchBase<TData>).IsAssignableFrom(typeof(TBase))) return b => ((IResearchBase<TData>)b).GetBaseData();
        foreach (var f in typeof(TBase).GetFields())
            if (f.FieldType == typeof(BlobAssetReference<TData>))
                return b => f.GetValue(b) is BlobAssetReference<TData> r && r.IsCreated ? r.Value : default;
        return _ => default;
    }
}

public struct TowerPlacesUtility
{
    public struct TowerReference { public Entity Value; }

    /// A places holder is the tower itself (has TowerPlace) or a child of it (Parent); a tower is
    /// empty while no UnitOnTower points at it.
    public struct MetadataRO
    {
        ComponentDataFromEntity<TowerPlace> _places;
        ComponentDataFromEntity<Parent> _parent;
        HashSet<Entity> _occupied;

        public static MetadataRO Initialize(SystemBase system)
        {
            var m = new MetadataRO { _places = system.GetComponentDataFromEntity<TowerPlace>(true), _parent = system.GetComponentDataFromEntity<Parent>(true), _occupied = new() };
            using var onTower = system.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<UnitOnTower>()).ToComponentDataArray<UnitOnTower>(Allocator.Temp);
            foreach (var u in onTower) { m._occupied.Add(u.PlacesHolder); m._occupied.Add(m.GetTowerReference(u.PlacesHolder).Value); }
            return m;
        }

        public bool HasPlaces(Entity entity) => _places.HasComponent(entity);
        public bool IsEmpty(Entity entity) => !_occupied.Contains(entity);
        public TowerReference GetTowerReference(Entity placesHolder) => new()
        {
            Value = _places.HasComponent(placesHolder) ? placesHolder : _parent.HasComponent(placesHolder) ? _parent[placesHolder].Value : Entity.Null
        };
    }
}

public struct WavesTargetUtility
{
    /// Host-side: the entity the waves march on; Entity.Null = none.
    public static Entity WaveTarget;
    Entity _target;

    public static WavesTargetUtility Initialize(SystemBase system) => new() { _target = WaveTarget };

    /// True (and the new point) when the wave target stands elsewhere than `current`.
    public bool TargetPointChanged(float2 current, ComponentDataFromEntity<Translation> translations, ref float2 point)
    {
        if (_target == Entity.Null || !translations.HasComponent(_target)) return false;
        float2 p = translations[_target].Value.xz;
        if (math.distancesq(p, current) < 1e-4f) return false;
        point = p;
        return true;
    }
}

/// Class-backed: copies share one generator, so draws in a job advance the singleton's state.
public struct ThreadRandom
{
    sealed class Box { public Random Value; }
    Box _b;
    public ThreadRandom(uint seed) => _b = new() { Value = new Random(seed) };
    public ref Random GetRandomRef() => ref _b.Value;
}
