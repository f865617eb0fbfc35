/*
 * Finds and picks attack targets for units and buildings and maintains a shared map of incoming
 * values keyed by entity. Setup builds the queries for buildings, units, inconsistent fight state
 * and attackers, then creates a persistent multi-hash map that lives until destroy. Each run,
 * UngScheduleIncoming chains a single-threaded prepare job with a parallel IncomingJob over the
 * attackers to fill that map. UngConfigureJob hands the map, the tuning, the armor lookups and an
 * optional armor matrix to SearchJob. Before the map is disposed on destroy, the system's
 * outstanding Dependency is completed.
 */
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions.Structs;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using Systems;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Pool;
using UnityEngine.UIElements;
using Utility;
using Utility.NativeContainers;

namespace UngodlyDNO
{
    public partial class UngodlyAttackSearchSystem : SystemBaseSimulation
    {
        public static readonly int MEDIUM_POWER_LEVEL_START = 2;
        public static readonly int HIGH_POWER_LEVEL_START = 20;

        /// <summary>
        /// Adding this to a float4 lowers the first two components by 0.1 and raises the last two
        /// by 0.1, so (0, 0, 1, 1) becomes (-0.1, -0.1, 1.1, 1.1).
        /// </summary>
        private static readonly float4 BOUNDS_OFFSET = new float4(-0.1f, -0.1f, 0.1f, 0.1f);

        protected override void OnCreateForCompiler()
        {
                        base.OnCreateForCompiler();
            // Buildings that can be searched: any BuildingBase except those queued for
            // destruction, still under construction, and mine traps, spike traps or farm fields.
            AttackSearch_PopulateBuildingsMap_Query = base.GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[1] { ComponentType.ReadOnly<Components.BuildingBase>() },
                    Any = new ComponentType[0],
                    None = new ComponentType[7]
                    {
                        ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                        ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<Components.RawComponents.CurrentFarmFieldForConstruction>(),
                        ComponentType.ReadOnly<Components.MineTrapBase>(),
                        ComponentType.ReadOnly<Components.SpikeTrapBase>(),
                        ComponentType.ReadOnly<Components.FarmField>()
                    },
                    Options = EntityQueryOptions.Default
                }
            });
            // Candidate units need a Translation and at least one of Unit, Citizen or Caravan.
            // Anything dead, exploded in flight, pending destroy, inside, wave-disabled, in
            // training or a ghost citizen is left out.
            AttackSearch_PopulateUnitsMap_Query = base.GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[1] { ComponentType.ReadOnly<Unity.Transforms.Translation>() },
                    Any = new ComponentType[3]
                    {
                        ComponentType.ReadOnly<Components.Unit>(),
                        ComponentType.ReadOnly<Components.Citizen>(),
                        ComponentType.ReadOnly<Components.Caravan>()
                    },
                    None = new ComponentType[7]
                    {
                        ComponentType.ReadOnly<Components.RawComponents.ExplodedInFly>(),
                        ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                        ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                        ComponentType.ReadOnly<Components.IsInside>(),
                        ComponentType.ReadOnly<Components.RawComponents.WaveUnitDisabled>(),
                        ComponentType.ReadOnly<Components.RawComponents.InTraining>(),
                        ComponentType.ReadOnly<Components.RawComponents.GhostCitizen>()
                    }
                }
            });
            // Matches live entities that carry InFight and InForceMove together.
            Attack_Search_InconsistentStateCleanup_Query = base.GetEntityQuery(new EntityQueryDesc[1]
                {
                    new EntityQueryDesc
                    {
                        All = new ComponentType[2]
                        {
                            ComponentType.ReadOnly<Components.RawComponents.InFight>(),
                            ComponentType.ReadOnly<Components.RawComponents.InForceMove>()
                        },
                        Any = new ComponentType[0],
                        None = new ComponentType[2]
                        {
                            ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                            ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>()
                        },
                        Options = EntityQueryOptions.Default
                    }
                });
            // Read-only handles let chunk jobs read BuildingBase and Translation without blocking
            // other readers.
            __Components_BuildingBase_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.BuildingBase>(isReadOnly: true);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Translation>(isReadOnly: true);
        }

        private void UngOnCreate()
        {
            // Starts at 1024 entries and uses the Persistent allocator, so it survives across
            // frames until UngAfterDestroy disposes it.
            _ungIncoming = new NativeParallelMultiHashMap<Entity, float>(1024, Allocator.Persistent);
            // Attackers are live entities that have both a FightTarget and a UnitBase. IncomingJob
            // iterates these to fill _ungIncoming.
            _ungAttackersQuery = base.GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[2]
                    {
                        ComponentType.ReadOnly<Components.RawComponents.FightTarget>(),
                        ComponentType.ReadOnly<Components.UnitBase>()
                    },
                    None = new ComponentType[2]
                    {
                        ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                        ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>()
                    }
                }
            });
            _ungObstaclesBuilt = false;
        }

        private void UngBeforeDestroy()
        {
            // Completing the dependency first ensures any scheduled job still holding _ungIncoming
            // finishes before the map is disposed. An exception here is swallowed so the rest of
            // destruction still runs.
            try { base.Dependency.Complete(); } catch (Exception) { }
        }

        private void UngAfterDestroy()
        {
            // The IsCreated guard means a map that was never created, or was already disposed, is
            // not disposed again.
            if (_ungIncoming.IsCreated)
            {
                _ungIncoming.Dispose();
            }
            _ungObstaclesBuilt = false;
        }

        /// <summary>
        /// Returns a handle that covers preparing and filling _ungIncoming. Any job that reads the
        /// map has to depend on this handle.
        /// </summary>
        private JobHandle UngScheduleIncoming(AiTuning tune, JobHandle dependency)
        {
            // When the tuning disables the feature, no job is scheduled, the map is left as it is,
            // and the caller's dependency is returned unchanged.
            if (!tune.UseIncoming)
            {
                return dependency;
            }

            // Counts ignore any query filter. The capacity is at least 64 and otherwise the count
            // plus 16: 10 attackers give 64, and 100 give 116.
            int attackerCount = _ungAttackersQuery.CalculateEntityCountWithoutFiltering();
            // Runs on a single thread after the incoming dependency. A parallel writer cannot grow
            // the map, so any capacity change has to happen here, before the parallel fill starts.
            JobHandle clearHandle = new UngPrepareIncomingJob
            {
                Incoming = _ungIncoming,
                Capacity = math.max(64, attackerCount + 16)
            }.Schedule(dependency);

            IncomingJob incomingJob = new IncomingJob
            {
                EntityType = GetEntityTypeHandle(),
                FightTargetH = GetComponentTypeHandle<Components.RawComponents.FightTarget>(isReadOnly: true),
                UnitAffect = Utility.ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchUnitAffectData, Components.UnitBase, Components.Structs.UnitBaseData>.Get(this),
                Incoming = _ungIncoming.AsParallelWriter()
            };

            // Scheduled after clearHandle, so the parallel writes cannot overlap the prepare step.
            return incomingJob.ScheduleParallel(_ungAttackersQuery, clearHandle);
        }

        /// <summary>
        /// Copies per-run settings into a SearchJob that is about to be scheduled. The lookups are
        /// fetched fresh on each call, so they match the current state of the world.
        /// </summary>
        private void UngConfigureJob(ref SearchJob job, AiTuning tune)
        {
            job._ungTune = tune;
            // The job receives a copy of the container struct, so it works on the same native
            // memory that IncomingJob fills.
            job._ungIncoming = _ungIncoming;
            job._ungArmorDataRO = GetComponentDataFromEntity<ArmorData>(isReadOnly: true);
            job._ungInFightDataRO = GetComponentDataFromEntity<Components.RawComponents.InFight>(isReadOnly: true);

            NativeArray<float> armorMatrix = default;
            try
            {
                // GetSingleton throws unless exactly one matching entity exists. In that case the
                // catch leaves armorMatrix at default.
                armorMatrix = this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.armorWeaponMatrixNative;
            }
            catch (Exception)
            {
            }
            job._ungArmorMatrix = armorMatrix;
            // True only when the matrix was obtained, is allocated and has at least one element.
            // An empty or missing matrix leaves the flag false so the job can skip lookups into
            // it.
            job._ungHasArmorMatrix = armorMatrix.IsCreated && armorMatrix.Length > 0;
        }

        internal partial struct SearchJob : IJobEntityBatch
        {
            #region Fields

            /// <summary>
            /// Writable lookups keyed by entity. The attribute lets parallel batches write through
            /// them at any entity, which the job safety system would otherwise reject.
            /// </summary>
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<UnitSearchFilterState> _unitSearchFilterStateDataRW;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<AgentStatus> _agentStatusDataRW;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<AgentTarget> _agentTargetDataRW;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<EnemyLoiteringData> _enemyLoiteringDataRW;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<AttackCooldown> _attackCooldownDataRW;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<Components.RawComponents.MoveHeading> _moveHeadingDataRW;

            /// <summary>
            /// Per-entity command queues that are read by entity rather than through the batch,
            /// unlike _wayTrackDataHandleRO.
            /// </summary>
            [ReadOnly] private BufferFromEntity<UnitQueueCommand> _wayTrackPointsBufferRO;

            /// <summary>
            /// Chunk handles are read-only. Checking whether a batch has a component tells the
            /// search which skills, roles and states the units in that batch have.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<PickableSpawnerOnDestroy> _pickableSpawnerOnDestroyHandleRO;
            [ReadOnly] private ComponentTypeHandle<EnemyResurrectionSkillData> _enemyResurrectionSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<PlayerResurrectionSkillData> _playerResurrectionSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<UpdateUnitTargetTask> _updateUnitTargetTaskHandleRO;
            [ReadOnly] private ComponentTypeHandle<MeteorCastSkillData> _meteorCastSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<WaveHolderReference> _waveHolderReferenceHandleRO;
            [ReadOnly] private ComponentTypeHandle<LastStandSkillData> _lastStandSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<EnemyUnitMetadata> _enemyUnitMetadataHandleRO;
            [ReadOnly] private ComponentTypeHandle<CavalrySkillData> _cavalrySkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<BerserkSkillData> _berserkSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<CocoonSkillData> _cocoonSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<SummonSkillData> _summonSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<InAttackInMove> _inAttackInMoveHandleRO;
            [ReadOnly] private ComponentTypeHandle<HealSkillData> _healSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<WithFinalWave> _withFinalWaveHandleRO;
            [ReadOnly] private ComponentTypeHandle<InForceAttack> _inForceAttackHandleRO;
            [ReadOnly] private ComponentTypeHandle<RageSkillData> _rageSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
            [ReadOnly] private ComponentTypeHandle<MeteorCaster> _meteorCasterHandleRO;
            [ReadOnly] private ComponentTypeHandle<CocoonCaster> _cocoonCasterHandleRO;
            [ReadOnly] private ComponentTypeHandle<EnemyResurrector> _enemyResurrectorHandleRO;
            [ReadOnly] private ComponentTypeHandle<PlayerResurrector> _playerResurrectorHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandleRO;
            [ReadOnly] private ComponentTypeHandle<InForceCast> _inForceCastHandleRO;
            [ReadOnly] private ComponentTypeHandle<FightTarget> _fightTargetHandleRO;
            [ReadOnly] private ComponentTypeHandle<SkillsData> _skillsDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
            [ReadOnly] private ComponentTypeHandle<RangeUnit> _rangeUnitHandleRO;
            [ReadOnly] private ComponentTypeHandle<MeleeUnit> _meleeUnitHandleRO;
            [ReadOnly] private ComponentTypeHandle<InPatrol> _inPatrolHandleRO;
            [ReadOnly] private ComponentTypeHandle<InDefend> _inDefendHandleRO;
            [ReadOnly] private ComponentTypeHandle<Summoner> _summonerHandleRO;
            [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdHandleRO;
            [ReadOnly] private ComponentTypeHandle<InFight> _inFightHandleRO;
            [ReadOnly] private ComponentTypeHandle<InHold> _inHoldHandleRO;
            [ReadOnly] private ComponentTypeHandle<InCast> _inCastHandleRO;
            [ReadOnly] private ComponentTypeHandle<Healer> _healerHandleRO;
            [ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandleRO;
            [ReadOnly] private BufferTypeHandle<UnitQueueCommand> _wayTrackDataHandleRO;

            /// <summary>
            /// Random-access lookups for entities other than the one being processed, such as
            /// targets, obstacles, parents and towers.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<CocoonSkillData> _cocoonSkillDataDataRO;
            [ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
            [ReadOnly] private ComponentDataFromEntity<ExplodedInFly> _explodedInFlyDataRO;
            [ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorldDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitOnTower> _unitOnTowerDataRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<TowerPlace> _towerPlaceDataRO;
            [ReadOnly] private ComponentDataFromEntity<MeleeUnit> _meleeUnitDataRO;
            [ReadOnly] private ComponentDataFromEntity<GateState> _gateStateDataRO;
            [ReadOnly] private ComponentDataFromEntity<Rotation> _rotationDataRO;
            [ReadOnly] private ComponentDataFromEntity<IsInside> _isInsideDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Parent> _parentDataRO;
            [ReadOnly] private ComponentDataFromEntity<Health> _healthDataRO;
            [ReadOnly] private ComponentDataFromEntity<InCast> _inCastDataRO;
            [ReadOnly] private ComponentDataFromEntity<Dead> _deadDataRO;

            /// <summary>
            /// Wave melee search settings: a rectangle size and a radius that replaces the default
            /// search radius.
            /// </summary>
            [ReadOnly] private float2 _waveMeleeEnemySearchRect;
            [ReadOnly] private float _waveMeleeEnemySearchRadiusOverride;
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private GlobalMap _globalMap;
            [ReadOnly] private GlobalMap _globalMapEnemy;
            [ReadOnly] private EntityTypeHandle _entityType;

            /// <summary>
            /// Friends and enemies are spatially indexed separately. Enemies are also split into
            /// high, medium and low priority maps so the search can prefer one tier over another.
            /// </summary>
            [ReadOnly] private SpatialSearchMap _friendsSpatialMapAll;
            [ReadOnly] private SpatialSearchMap _enemiesSpatialMapAll;
            [ReadOnly] private SpatialSearchMap _enemiesSpatialMapHighPriority;
            [ReadOnly] private SpatialSearchMap _enemiesSpatialMapMediumPriority;
            [ReadOnly] private SpatialSearchMap _enemiesSpatialMapLowPriority;

            /// <summary>
            /// Buildings are kept in their own spatial maps, apart from units.
            /// </summary>
            [ReadOnly] private SpatialSearchMap _enemiesBuildingSpatialMap;
            [ReadOnly] private SpatialSearchMap _friendsBuildingSpatialMap;

            /// <summary>
            /// Obstacles and corpses are indexed separately from fighters.
            /// </summary>
            [ReadOnly] private SpatialSearchMap _projectileObstaclesMap;
            [ReadOnly] private SpatialSearchMap _corpsesMap;
            [ReadOnly] private SpatialSearchMap _enemyCorpsesMap;

            [ReadOnly] private SkillsUtility _skillsUtility;

            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;

            /// <summary>
            /// Read-only helpers that return research-modified data for projectiles, health, units
            /// and towers.
            /// </summary>
            [ReadOnly] private Utility.ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, Components.Structs.ProjectileData> _projectileAffectUtility;
            [ReadOnly] private Utility.ResearchAffectUtility<ResearchHealthAffectData, HealthBase, Components.Structs.HealthBaseData> _healthAffectUtility;
            [ReadOnly] private Utility.ResearchAffectUtility<ResearchUnitAffectData, UnitBase, Components.Structs.UnitBaseData> _unitAffectUtility;
            [ReadOnly] private Utility.ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify> _towerAffectUtility;

            [ReadOnly] private NativeParallelMultiHashMap<int, PickableSpawnData> _pickableSpawnDataMap;

            [ReadOnly] private Navigation _navigationUtility;

            /// <summary>
            /// Writable accessor for fight state. Like the lookups above, it is exempt from the
            /// parallel write restriction.
            /// </summary>
            [NativeDisableParallelForRestriction] private Components.RawComponents.FightComponents.UnitFightState.Accessor _unitFightStateAccessor;

            private TowerPlacesUtility.MetadataRO _towerPlacesUtility;
            private WavesTargetUtility _wavesTargetUtility;
            /// <summary>
            /// Structural changes are recorded through the parallel command buffer and applied
            /// later, instead of being made while the job iterates.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _bufferParallel;
            private ThreadRandom _random;
            /// <summary>
            /// Filled in by the job system with the index of the worker thread running the batch.
            /// </summary>
            [NativeSetThreadIndex] private int _nativeThreadIndex;
            private int _populationValue;
            private int _populationMaxValue;
            public AiTuning _ungTune;
            /// <summary>
            /// Filled by IncomingJob and read here only. The values are stored under each target
            /// entity and can repeat for the same key.
            /// </summary>
            [ReadOnly] public NativeParallelMultiHashMap<Entity, float> _ungIncoming;
            [ReadOnly] public NativeArray<float> _ungArmorMatrix;
            /// <summary>
            /// Set by UngConfigureJob. When false, _ungArmorMatrix may be unallocated and must not
            /// be indexed.
            /// </summary>
            public bool _ungHasArmorMatrix;
            [ReadOnly] public ComponentDataFromEntity<ArmorData> _ungArmorDataRO;
            /// <summary>
            /// Read-only InFight lookup used by the _ung logic, separate from the _inFightHandleRO
            /// chunk handle.
            /// </summary>
            [ReadOnly] public ComponentDataFromEntity<Components.RawComponents.InFight> _ungInFightDataRO;
            #endregion
        }
    }
}
