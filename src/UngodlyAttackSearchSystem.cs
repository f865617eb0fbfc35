/*
 * Builds per-frame spatial lookup maps of friendly and enemy units, buildings, projectile
 * obstacles and corpses, then runs a parallel search job over fighting units that reads all of
 * them and receives a parallel command-buffer writer. Each update clears and refills the building
 * maps when the building query reports matches, and always clears and refills the five unit maps.
 * It then joins those handles, takes read dependencies on the shared global maps and skills
 * container, and rebuilds the obstacle and corpse maps. Finally it chains the Ung incoming step,
 * the search job and a cleanup job, in that order, on Dependency. Map fields are made ready before
 * use and disposed between UngBeforeDestroy and UngAfterDestroy.
 */
using Components;
using Components.ComponentExtensions;
using Components.DirectUnitControl;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Systems.UnitDirectControl;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.NativeContainers;
namespace UngodlyDNO;
[DisableAutoCreation]
[UpdateInGroup(typeof(FightGroup))]
[UpdateAfter(typeof(AttackSearchSystem))]
[UpdateBefore(typeof(DealMeleeDamageSystem))]
[UpdateBefore(typeof(DealRangeAttackSystem))]
[UpdateBefore(typeof(UnitControlRangeAttackSystem))]
public partial class UngodlyAttackSearchSystem : SystemBaseSimulation
{
    /// <summary>
    /// Cell resolutions for the spatial maps: 20 is used for the five unit maps and both corpse
    /// maps, 10 for the two building maps and the projectile obstacle map.
    /// </summary>
    private const int SEARCH_RESOLUTION = 20;
    private const int SEARCH_RESOLUTION_HALF = 10;
    private const float SEARCH_SIEGE_RADIUS = 0.1f;
    private const float TARGET_MOVE_DELTA_SQUARED = 1f;

    private const float SWITCH_MAX_DISTANCE = 5f;
    private const float SWITCH_MAX_DISTANCE_RANGE = 30f;
    /// <summary>
    /// Holds 900, the square of the 30-unit range, written as a literal product rather than from
    /// SWITCH_MAX_DISTANCE_RANGE, so changing that constant does not change this one.
    /// </summary>
    private const float SWITCH_MAX_DISTANCE_RANGE_SQ = 30f * 30f;

    /// <summary>
    /// The three priority queries are disjoint: high excludes medium, medium excludes high, and low
    /// excludes both, so an enemy unit carrying both priority tags falls into none of the three
    /// maps while still matching _queryEnemy.
    /// </summary>
    private EntityQuery _queryEnemy, _queryEnemyHighPriority, _queryEnemyMediumPriority, _queryEnemyLowPriority;
    private EntityQuery _queryFriendly, _queryBuildingUnited, _processQuery;
    private EntityQuery _queryProjectileObstacles, _corpsesQuery, _enemyCorpsesQuery;
    private SpatialSearchMap _friendsSpatialMapAll, _enemiesSpatialMapAll;
    private SpatialSearchMap _enemiesSpatialMapHighPriority, _enemiesSpatialMapMediumPriority, _enemiesSpatialMapLowPriority;
    private SpatialSearchMap _enemiesBuildingSpatialMap, _friendsBuildingSpatialMap;
    private SpatialSearchMap _projectileObstaclesMap, _corpsesMap, _enemyCorpsesMap;
    private SpatialMapUtilityData _projectileObstaclesMapUtility, _corpsesMapUtility, _enemyCorpsesMapUtility;
    private Navigation _navigationUtility;

    private EntityQuery AttackSearch_PopulateBuildingsMap_Query;
    private EntityQuery AttackSearch_PopulateUnitsMap_Query;
    private ComponentTypeHandle<BuildingBase> __Components_BuildingBase_RO_ComponentTypeHandle;
    private EntityQuery Attack_Search_InconsistentStateCleanup_Query;
    private ComponentTypeHandle<Unity.Transforms.Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;

    /// <summary>
    /// Keyed by entity with possibly several float values per key, since it is a multi-hash map.
    /// </summary>
    private NativeParallelMultiHashMap<Entity, float> _ungIncoming;
    private EntityQuery _ungAttackersQuery;
    /// <summary>
    /// Starts false, which forces the obstacle map to be built on the first update regardless of
    /// global map changes.
    /// </summary>
    private bool _ungObstaclesBuilt;

    protected override void OnCreateSimulation()
    {
        // Runs before any query is created here, so the queries below are added after whatever
        // UngOnCreate sets up.
        UngOnCreate(); // вместо base.OnCreateSimulation()
        PrepareEnemyQueries();

        // Friendly side covers units, buildings and citizens that are not enemies, not inside, not
        // dead or queued for destruction, and not spike or mine traps.
        _queryFriendly = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                Any = new[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Citizen>() },
                None = new[]
                {
                    ComponentType.ReadOnly<IsInside>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<SpikeTrapBase>(),
                    ComponentType.ReadOnly<MineTrapBase>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<ExplodedInFly>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            }
        });

        _queryBuildingUnited = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<BuildingBase>() },
                None = new[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<SpikeTrapBase>(), ComponentType.ReadOnly<MineTrapBase>(), ComponentType.ReadOnly<Dead>()
                }
            }
        });
        // With an order version filter the query only matches chunks whose structure changed since
        // this system last ran, so IsEmpty below stays true on frames where no building entity was
        // added or removed, and the building maps keep their previous contents.
        _queryBuildingUnited.SetOrderVersionFilter();

        // Searching units must have a move heading, position and navigation target/status plus one
        // of the cast-only, melee or range tags; units under direct control, forced moves,
        // training, attack points or death states are excluded.
        _processQuery = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<UnitSizeBase>(), ComponentType.ReadOnly<UnitSearchFilterState>(),
                    ComponentType.ReadWrite<MoveHeading>(), ComponentType.ReadOnly<Unity.Transforms.Translation>(), ComponentType.ReadWrite<Navigation.AgentTarget>(), ComponentType.ReadWrite<Navigation.AgentStatus>() },
                Any = new[] { ComponentType.ReadOnly<CastOnlyUnit>(), ComponentType.ReadOnly<MeleeUnit>(), ComponentType.ReadOnly<RangeUnit>() },
                None = new[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<InForceMove>(), ComponentType.ReadOnly<InAttackPoint>(),
                    ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<IsInside>(), ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<WaveUnitDisabled>(), ComponentType.ReadOnly<SpikeTrapBase>(), ComponentType.ReadOnly<MineTrapBase>(),
                    ComponentType.ReadOnly<InTraining>(), ComponentType.ReadOnly<GhostCitizen>(), ComponentType.ReadOnly<UnitDirectControlState>()
                }
            }
        });

        // Obstacles must have a world transform and a Parent; entities marked for destroy are
        // skipped.
        _queryProjectileObstacles = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Unity.Transforms.LocalToWorld>(), ComponentType.ReadOnly<ProjectileObstacleBase>(), ComponentType.ReadOnly<Unity.Transforms.Parent>() },
                None = new[] { ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>() }
            }
        });

        // Friendly corpses are fully processed dead entities that are not parented, reserved,
        // exploded, summoned, in a caravan, on storage, still dying, queued for destruction or an
        // empty resource source.
        _corpsesQuery = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Unity.Transforms.Translation>(), ComponentType.ReadOnly<DeadProcessed>() },
                None = new[]
                {
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Unity.Transforms.Parent>(),
                    ComponentType.ReadOnly<Reserved>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Summoned>(),
                    ComponentType.ReadOnly<Caravan>(),
                    ComponentType.ReadOnly<OnStorage>(),
                    ComponentType.ReadOnly<DeadInProgress>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>()
                }
            }
        });

        _enemyCorpsesQuery = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Unity.Transforms.Translation>(), ComponentType.ReadOnly<DeadProcessed>() },
                None = new[] { ComponentType.ReadOnly<Unity.Transforms.Parent>(), ComponentType.ReadOnly<Reserved>(), ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<Summoned>(), ComponentType.ReadOnly<DeadInProgress>() }
            }
        });

        // The update is skipped unless all three singletons exist, so OnUpdateSimulation can
        // assume game, settings and session time data are present.
        RequireSingletonForUpdate<GameRunningSingleton>();
        RequireSingletonForUpdate<CurrentSettingsSingleton>();
        RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

        // Each utility is tied to its own query and disposed in OnDestroy.
        _projectileObstaclesMapUtility = SpatialMapUtilityData.Initialize(_queryProjectileObstacles);
        _corpsesMapUtility = SpatialMapUtilityData.Initialize(_corpsesQuery);
        _enemyCorpsesMapUtility = SpatialMapUtilityData.Initialize(_enemyCorpsesQuery);
        // Created once here and refreshed every frame in OnUpdateSimulation before the search job
        // is built.
        _navigationUtility = Navigation.Initialize(this);
    }

    // Приватный метод подготовки enemy-queries
    private void PrepareEnemyQueries()
    {
        // Enemy side includes both enemy units and enemy buildings; units inside, dead, destroyed,
        // exploded in flight or wave-disabled are left out.
        _queryEnemy = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Enemy>() },
                Any = new[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<BuildingBase>() },
                None = new[]
                {
                    ComponentType.ReadOnly<IsInside>(), ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<ExplodedInFly>(), ComponentType.ReadOnly<WaveUnitDisabled>()
                }
            }
        });
        _queryEnemyHighPriority = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<HighPriorityUnit>() },
                None = new[]
                {
                    ComponentType.ReadOnly<MediumPriorityUnit>(), ComponentType.ReadOnly<IsInside>(), ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<ExplodedInFly>(), ComponentType.ReadOnly<WaveUnitDisabled>()
                }
            }
        });
        _queryEnemyMediumPriority = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<MediumPriorityUnit>() },
                None = new[]
                {
                    ComponentType.ReadOnly<HighPriorityUnit>(), ComponentType.ReadOnly<IsInside>(), ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<ExplodedInFly>(), ComponentType.ReadOnly<WaveUnitDisabled>()
                }
            }
        });
        _queryEnemyLowPriority = GetEntityQuery(new EntityQueryDesc[]
        {
            new()
            {
                All = new[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Enemy>() },
                None = new[]
                {
                    ComponentType.ReadOnly<HighPriorityUnit>(), ComponentType.ReadOnly<MediumPriorityUnit>(),
                    ComponentType.ReadOnly<IsInside>(), ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<ExplodedInFly>(), ComponentType.ReadOnly<WaveUnitDisabled>()
                }
            }
        });
    }
    /// <summary>
    /// Also called at the top of every update, so the map setup has to tolerate being called
    /// repeatedly.
    /// </summary>
    protected override void OnStartRunning() { UngEnsureMaps(); }
    private void UngEnsureMaps()
    {
        // Unit maps pass true for both flags, while building, obstacle and corpse maps pass false
        // as the second flag.
        _friendsSpatialMapAll.LazyInitialize(this, SEARCH_RESOLUTION, true, true);
        _enemiesSpatialMapAll.LazyInitialize(this, SEARCH_RESOLUTION, true, true);
        _enemiesSpatialMapHighPriority.LazyInitialize(this, SEARCH_RESOLUTION, true, true);
        _enemiesSpatialMapMediumPriority.LazyInitialize(this, SEARCH_RESOLUTION, true, true);
        _enemiesSpatialMapLowPriority.LazyInitialize(this, SEARCH_RESOLUTION, true, true);
        _friendsBuildingSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION_HALF, true, false);
        _enemiesBuildingSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION_HALF, true, false);
        _projectileObstaclesMap.LazyInitialize(this, SEARCH_RESOLUTION_HALF, true, false);
        _corpsesMap.LazyInitialize(this, SEARCH_RESOLUTION, true, false);
        _enemyCorpsesMap.LazyInitialize(this, SEARCH_RESOLUTION, true, false);
    }

    /// <summary>
    /// UngBeforeDestroy runs while every map is still alive and UngAfterDestroy only after all maps
    /// and utility data are disposed.
    /// </summary>
    protected override void OnDestroy()
    {
        UngBeforeDestroy();
        _friendsSpatialMapAll.SafeDispose();
        _enemiesSpatialMapAll.SafeDispose();
        _enemiesSpatialMapHighPriority.SafeDispose();
        _enemiesSpatialMapMediumPriority.SafeDispose();
        _enemiesSpatialMapLowPriority.SafeDispose();
        _friendsBuildingSpatialMap.SafeDispose();
        _enemiesBuildingSpatialMap.SafeDispose();
        _projectileObstaclesMap.SafeDispose();
        _enemyCorpsesMap.SafeDispose();
        _corpsesMap.SafeDispose();
        _projectileObstaclesMapUtility.SafeDispose();
        _enemyCorpsesMapUtility.SafeDispose();
        _corpsesMapUtility.SafeDispose();
        UngAfterDestroy();
    }
    protected override void OnUpdateSimulation()
    {
        UngEnsureMaps(); // лениво инициализировать spatial-маппы после старта
        // Tuning is read once per frame and shared by the incoming step and the search job
        // configuration.
        var ungTuning = AiTuning.FromConfig();
        // ── Buildings spatial maps ──
        var jobBuildingsMap = new JobHandle();
        // Skips both the clear and the populate jobs when no building chunk changed structurally,
        // leaving jobBuildingsMap as a default handle.
        if (_queryBuildingUnited.IsEmpty == false)
        {
            var friendsBuildingSpatialMapFromSystem = _friendsBuildingSpatialMap;
            var enemiesBuildingSpatialMapFromSystem = _enemiesBuildingSpatialMap;
            // Populate is scheduled on the clear job's handle, so the maps are always emptied
            // before being refilled.
            var jobHandle = AttackSearch_ClearBuildingsMap_Execute(friendsBuildingSpatialMapFromSystem, enemiesBuildingSpatialMapFromSystem, Dependency);
            jobBuildingsMap = AttackSearch_PopulateBuildingsMap_Execute(friendsBuildingSpatialMapFromSystem, enemiesBuildingSpatialMapFromSystem, jobHandle);
        }

        // ── Units spatial maps ──
        var friendsSpatialMapAll = _friendsSpatialMapAll;
        var enemiesSpatialMapAll = _enemiesSpatialMapAll;
        var enemiesSpatialMapHighPriority = _enemiesSpatialMapHighPriority;
        var enemiesSpatialMapMediumPriority = _enemiesSpatialMapMediumPriority;
        var enemiesSpatialMapLowPriority = _enemiesSpatialMapLowPriority;

        var invokedChangeEntityCommandBuffer = ChangeCommandBuffer.AsParallelWriter();
        // All five unit maps are cleared independently from the same Dependency, and each clear is
        // sized against its own query.
        var jobUnits = JobHandle.CombineDependencies(
            friendsSpatialMapAll.ClearAndCheckCapacityAsync(_queryFriendly, Dependency),
            enemiesSpatialMapAll.ClearAndCheckCapacityAsync(_queryEnemy, Dependency));
        var jobUnitsPriority = JobHandle.CombineDependencies(
            enemiesSpatialMapHighPriority.ClearAndCheckCapacityAsync(_queryEnemyHighPriority, Dependency),
            enemiesSpatialMapMediumPriority.ClearAndCheckCapacityAsync(_queryEnemyMediumPriority, Dependency),
            enemiesSpatialMapLowPriority.ClearAndCheckCapacityAsync(_queryEnemyLowPriority, Dependency));
        // Population waits on every clear because it writes into all five maps in one parallel
        // pass.
        var jobHandleUnits = AttackSearch_PopulateUnitsMap_Execute(
            enemiesSpatialMapHighPriority, enemiesSpatialMapMediumPriority, enemiesSpatialMapLowPriority,
            friendsSpatialMapAll, enemiesSpatialMapAll, JobHandle.CombineDependencies(jobUnits, jobUnitsPriority));

        // The same accessor is handed to the search job and to the cleanup job scheduled at the
        // end.
        var unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(this, false);
        // Both map branches must finish before anything downstream reads the maps; a skipped
        // building branch contributes only the default handle.
        Dependency = JobHandle.CombineDependencies(jobHandleUnits, jobBuildingsMap);
        // Read dependencies must be taken before the shared containers are fetched and read by
        // jobs, otherwise a writer job could still be running.
        Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapEnemySingleton>(this, Dependency);
        Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
        Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
        var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
        var skillsUtility = SkillsUtility.InitializeRead(this, skillsContainer);
        var globalMapFriendly = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
        var globalMapEnemy = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this);
        // Scheduled on Dependency, so it runs after the unit and building maps and after the
        // shared-container read dependencies.
        BuildProjectileObstaclesMap(globalMapFriendly, globalMapEnemy);

        // Both corpse maps are chained one after the other on Dependency, each using its own
        // utility data and LastSystemVersion.
        Dependency = _corpsesMap.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion, _corpsesMapUtility, false);
        Dependency = _enemyCorpsesMap.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion, _enemyCorpsesMapUtility, false);

        // Refreshed after all maps are scheduled and before SearchJob.GetJob captures
        // _navigationUtility.
        _navigationUtility.Update(this);

        // Chained ahead of the search job, which therefore only starts after this step completes.
        Dependency = UngScheduleIncoming(ungTuning, Dependency);
        var searchJob = SearchJob.GetJob(
            this,
            invokedChangeEntityCommandBuffer,
            friendsSpatialMapAll,
            enemiesSpatialMapAll,
            enemiesSpatialMapHighPriority,
            enemiesSpatialMapMediumPriority,
            enemiesSpatialMapLowPriority,
            _friendsBuildingSpatialMap,
            _enemiesBuildingSpatialMap,
            _projectileObstaclesMap,
            _corpsesMap,
            _enemyCorpsesMap,
            unitFightStateAccessor,
            skillsUtility,
            globalMapFriendly,
            globalMapEnemy,
            _navigationUtility);
        // Adjusts the job in place with the frame's tuning; it must run after GetJob and before
        // scheduling, or the settings would not reach the scheduled copy.
        UngConfigureJob(ref searchJob, ungTuning);
        // Chunk granularity makes each worker process whole chunks of _processQuery.
        Dependency = searchJob.ScheduleParallelByRef(_processQuery, ScheduleGranularity.Chunk, default, Dependency);

        // Registers the search job as a reader of the shared containers so later writers wait for
        // it to finish.
        SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
        SharedNativeContainersUtility.AddReadDependency<GlobalMapEnemySingleton>(this, Dependency);
        SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);

        // Scheduled last on Dependency, so cleanup runs only after the search job has finished
        // with the fight state.
        Attack_Search_InconsistentStateCleanup_Execute(unitFightStateAccessor);
    }

    /// <summary>
    /// Rebuilds the obstacle map on the first update, and afterward only when the friendly or enemy
    /// global map reports updates. For example, on frame one the flag is false so it builds; on
    /// frame two with no map updates it is skipped and the old map is reused.
    /// </summary>
    private void BuildProjectileObstaclesMap(GlobalMap globalMapFriendly, GlobalMap globalMapEnemy)
    {
        if (!_ungObstaclesBuilt || globalMapFriendly.HasUpdates || globalMapEnemy.HasUpdates)
        {
            // The final true argument differs from the corpse map calls, which pass false.
            Dependency = _projectileObstaclesMap.PopulateSpatialMapBounds(this, Dependency, LastSystemVersion, _projectileObstaclesMapUtility, true);
            _ungObstaclesBuilt = true;
        }
    }

    private JobHandle AttackSearch_PopulateBuildingsMap_Execute(SpatialSearchMap friendsBuildingSpatialMap, SpatialSearchMap enemiesBuildingSpatialMap, JobHandle __inputDependency)
    {
        // Type handles must be refreshed each frame before being put into a job, or scheduling
        // would use stale type information.
        __Components_BuildingBase_RO_ComponentTypeHandle.Update(this);
        // A single-threaded schedule over the buildings query that writes into both the friendly
        // and enemy building maps, with read-only lookups for Enemy, InConstruction and
        // ConstructionWorkCollector.
        return new PopulateBuildingsJob()
        {
            friendsBuildingSpatialMap = friendsBuildingSpatialMap, enemiesBuildingSpatialMap = enemiesBuildingSpatialMap,
            __eTypeHandle = GetEntityTypeHandle(), __buildingBaseDataTypeHandle = __Components_BuildingBase_RO_ComponentTypeHandle,
            __Components_Enemy_FromEntity = GetComponentDataFromEntity<Enemy>(true),
            __Components_RawComponents_InConstruction_FromEntity = GetComponentDataFromEntity<InConstruction>(true),
            __Components_RawComponents_ConstructionWorkCollector_FromEntity = GetComponentDataFromEntity<ConstructionWorkCollector>(true)
        }.Schedule(AttackSearch_PopulateBuildingsMap_Query, __inputDependency);
    }
    private JobHandle AttackSearch_PopulateUnitsMap_Execute(SpatialSearchMap enemiesSpatialMapHighPriority, SpatialSearchMap enemiesSpatialMapMediumPriority, SpatialSearchMap enemiesSpatialMapLowPriority,
        SpatialSearchMap friendsSpatialMapAll, SpatialSearchMap enemiesSpatialMapAll, JobHandle __inputDependency)
    {
        __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
        // Scheduled in parallel over the units query, filling all five unit maps in one pass using
        // read-only Enemy and UnitBase lookups.
        return new PopulateUnitsJob()
        {
            enemiesSpatialMapHighPriority = enemiesSpatialMapHighPriority, enemiesSpatialMapMediumPriority = enemiesSpatialMapMediumPriority, enemiesSpatialMapLowPriority = enemiesSpatialMapLowPriority,
            friendsSpatialMapAll = friendsSpatialMapAll, enemiesSpatialMapAll = enemiesSpatialMapAll,
            __eTypeHandle = GetEntityTypeHandle(), __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
            __Components_Enemy_FromEntity = GetComponentDataFromEntity<Enemy>(true),
            __Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true)
        }.ScheduleParallel(AttackSearch_PopulateUnitsMap_Query, __inputDependency);
    }

    private void Attack_Search_InconsistentStateCleanup_Execute(UnitFightState.Accessor unitFightStateAccessor)
    {
        // Runs over its own query and chains onto Dependency, so it follows everything scheduled
        // earlier in the frame.
        var cleanupJob = new CleanupJob
        {
            unitFightStateAccessor = unitFightStateAccessor,
            __eTypeHandle = GetEntityTypeHandle()
        };
        Dependency = cleanupJob.ScheduleParallel(Attack_Search_InconsistentStateCleanup_Query, Dependency);
    }

    private JobHandle AttackSearch_ClearBuildingsMap_Execute(SpatialSearchMap friendsBuildingSpatialMap, SpatialSearchMap enemiesBuildingSpatialMap, JobHandle __inputDependency)
    {
        // A single job not tied to any query; it takes both building maps so the populate job can
        // be chained after it.
        return new ClearBuildingsJob
        {
            friendsBuildingSpatialMap = friendsBuildingSpatialMap,
            enemiesBuildingSpatialMap = enemiesBuildingSpatialMap,
        }.Schedule(__inputDependency);
    }
}
