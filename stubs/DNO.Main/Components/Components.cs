// Stand-in for the game's base components: unit/building/enemy data held in blobs, and tag components.
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;
using static Utility.EnumsStorage;

namespace Components;

public struct AgentBase : IComponentData
{
    public AgentData data;
    public AgentData GetData() => data;

    public struct AgentData { public float speed; }
}

public struct BuildingBase : IComponentData
{
    public BlobAssetReference<BuildingData> value;
    /// Building rectangle on the map: (minX, minZ, maxX, maxZ); all zero while not placed.
    public float4 currentMapWorldBounds;

    public struct BuildingData { public BuildingType type; }
}

public struct Enemy : IComponentData
{
    public BlobAssetReference<EnemyData> value;

    public struct EnemyData { public float2 loiteringDelayTimeRange; }
}

public struct ProjectileObstacleBase : IComponentData { public bool enabled; }
public struct UnitBase : IComponentData { public BlobAssetReference<UnitBaseData> value; }
public struct UnitSizeBase : IComponentData { public BlobAssetReference<UnitSizeBaseData> value; }
public struct HealthBase : IComponentData { public BlobAssetReference<HealthBaseData> value; }
public struct ProjectileDataBase : IComponentData { public BlobAssetReference<ProjectileData> value; }

public struct Caravan : IComponentData { }
public struct Citizen : IComponentData { }
public struct FarmField : IComponentData { }
public struct IsInside : IComponentData { }
public struct MineTrapBase : IComponentData { }
public struct SpikeTrapBase : IComponentData { }
public struct Unit : IComponentData { }
