// Stand-in for the game's per-entity state components (fight, death, orders, projectiles, buildings).
using Audio;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using static Utility.EnumsStorage;

namespace Components.RawComponents;

public struct ArmorData : IComponentData { public ArmorType type; }

public struct AttackCooldown : IComponentData
{
    /// Seconds since the last attack; an attack may start once it reaches the unit's attackRate.
    public float value;
    public float fixedProjectileSpeed;
    public float3 fixedShootTargetPoint;
    bool _meleeStarted;
    public bool IsMeleeAttackStarted => _meleeStarted;
    public void SetMeleeAttackStart() => _meleeStarted = true;
}

public struct ConstructionWorkCollector : IComponentData { public float WorkAmountDone; }

public struct Dead : IComponentData
{
    public float time;
    public bool noCorpse;
    public Dead(float time, bool noCorpse) { this.time = time; this.noCorpse = noCorpse; }
}

public struct DelayedDestroy : IComponentData
{
    public float timeDelayBeforeMove;
    public float timeLeft;
    public float undergroundMoveVelocity;
}

public struct EnemyLoiteringData : IComponentData
{
    public float loiteringCooldown;
    public float2 loiteringAnchor;
}

public struct EnemyUnitMetadata : IComponentData { public float openedGateCollisionStartTime; }

public struct FightTarget : IComponentData
{
    public Entity Target;
    public FightTarget(Entity target) => Target = target;
}

public struct GateState : IComponentData { public bool opened; }
public struct Health : IComponentData { public float currentHealth; }

public struct InAttackInMove : IComponentData
{
    public float2 targetPoint;
    public InAttackInMove(float2 targetPoint) => this.targetPoint = targetPoint;
}

public struct InDefend : IComponentData
{
    public float2 defendAnchor;
    bool _set;
    public InDefend(float2 anchor) { defendAnchor = anchor; _set = true; }
    /// A defend order added without an anchor: the unit's position becomes the anchor.
    public bool IsNull => !_set;
}

public struct InForceAttack : IComponentData { public Entity target; }

public struct ManaDropRequest : IComponentData
{
    public float4 dropBound;
    public int objectId;
}

public struct MoveHeading : IComponentData
{
    /// Zero means standing; MoveSystem moves the unit by lastHeading (a velocity, units/s) while it is above zero.
    public float speed;
    public float2 lastHeading;
    public int moveGroupId;
}

public struct ObjectId : IComponentData { public int value; }
public struct OneShotEventTask : IComponentData { public MapOneShotEventType type; }

public struct PickableResourceCustomValue : IComponentData
{
    public bool isNonResourcePickable;
    public int count;
    public int type;
}

public struct PickableSpawnerOnDestroy : IComponentData
{
    public BlobAssetReference<BlobArray<Element>> value;

    public struct Element
    {
        public bool isNonResourcePickable;
        public float spawnRadius;
        public int count;
        public int countOfSpawns;
        public int prefab;
        public int type;
    }
}

public struct ProjectileFlyData : IComponentData
{
    public Entity sourceEntity;
    public UnitSkillType unitSkillType;
    public float gravity;
    public float3 spawnPosition;
    public float3 velocity;
}

public struct ShaderStartTime : IComponentData { public float Value; }

public struct SpellEffect : IComponentData
{
    public SpellType SpellType;
    public bool chainExplode;
    public float3 overrideValues;
    public float3 targetPosition;
}

public struct TowerPlace : IComponentData
{
    public BlobAssetReference<TowerData> Blob;

    public struct TowerData
    {
        public float bigUnitMinRange;
        public float middleUnitMinRange;
        public float smallUnitMinRange;
    }
}

public struct UnitOnTower : IComponentData { public Entity PlacesHolder; }

public struct UnitSearchFilterState : IComponentData
{
    public UnitSearchFilter currentFilter;
    /// Session time of the next target search.
    public float searchTimer;
}

public struct BuildingDestroyRequest : IComponentData { }
public struct CastOnlyUnit : IComponentData { }
public struct CurrentBuildingForConstruction : IComponentData { }
public struct CurrentFarmFieldForConstruction : IComponentData { }
public struct DeadInProgress : IComponentData { }
public struct DeadProcessed : IComponentData { }
public struct Exploded : IComponentData { }
public struct ExplodedInFly : IComponentData { }
public struct GhostCitizen : IComponentData { }
public struct HighPriorityUnit : IComponentData { }
public struct InAttackPoint : IComponentData { }
public struct InCast : IComponentData { }
public struct InConstruction : IComponentData { }
public struct InFight : IComponentData { }
public struct InForceMove : IComponentData { }
public struct InHold : IComponentData { }
public struct InTraining : IComponentData { }
public struct MediumPriorityUnit : IComponentData { }
public struct MeleeUnit : IComponentData { }
public struct OnStorage : IComponentData { }
public struct RangeUnit : IComponentData { }
public struct Reserved : IComponentData { }
public struct SourceResourceEmpty : IComponentData { }
public struct Summoned : IComponentData { }
public struct UpdateUnitTargetTask : IComponentData { }
public struct WaveHolderReference : IComponentData { }
public struct WaveUnitDisabled : IComponentData { }
public struct WithFinalWave : IComponentData { }
