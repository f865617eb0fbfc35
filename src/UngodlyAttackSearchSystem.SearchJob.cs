/*
 * Runs the unit AI decisions for one batch of entities at a time: for each entity it fills a
 * reused per-entity state, initialises it, then picks a single course of action, in priority
 * order, from skill casting, a forced attack, an existing fight target or a fresh target search.
 * GetJob gathers everything the job reads or writes into one struct. It collects component
 * lookups, chunk type handles, spatial maps, singleton values and settings from the owning system.
 * Any change to a unit's fight state happens between BeginStateSwitch and EndStateSwitch on the
 * shared fight state accessor, and ProcessUnit skips units whose switch is still open. An
 * exception thrown for one entity is recorded in UngodlyStats and the rest of the batch still
 * runs.
 */
using System;
using System.Threading;
using Components.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Skills;
using ScriptableObjectDefinitions;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Systems.GameStateSystems;
using Systems.UnitDirectControl;
using Utility;
using static Utility.EnumsStorage;
using Utility.NativeContainers;

namespace UngodlyDNO {
	public partial class UngodlyAttackSearchSystem : Systems.SystemBaseSimulation {
		internal partial struct SearchJob : IJobEntityBatch {
			/// <summary>
			/// Builds the job from the system's current data. Lookups created with false are
			/// writable, and those created with true are read-only. Session elapsed time, the
			/// random source and the population values are read once here, so every entity in a
			/// scheduled run sees the same snapshot. The singletons read here must exist when this
			/// is called, because GetSingleton needs exactly one instance.
			/// </summary>
			public static SearchJob GetJob(SystemBase system, EntityCommandBuffer.ParallelWriter bufferParallel, SpatialSearchMap friendsSpatialMapAll, SpatialSearchMap enemiesSpatialMapAll, SpatialSearchMap enemiesSpatialMapHighPriority, SpatialSearchMap enemiesSpatialMapMediumPriority, SpatialSearchMap enemiesSpatialMapLowPriority, SpatialSearchMap friendsBuildingSpatialMap, SpatialSearchMap enemiesBuildingSpatialMap, SpatialSearchMap projectileObstaclesMap, SpatialSearchMap corpsesMap, SpatialSearchMap enemyCorpsesMap, Components.RawComponents.FightComponents.UnitFightState.Accessor unitFightStateAccessor, SkillsUtility skillsUtility, GlobalMap globalMapFriendly, GlobalMap globalMapEnemy, Components.Navigation navigationUtility) {
				// Only the wave melee search rectangle and its radius override are copied from
				// these settings into the job.
				GameWorldSettings gameWorldSettings = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
				return new SearchJob {
					_waveMeleeEnemySearchRect = gameWorldSettings.waveMeleeEnemySettings.searchRect,
					_waveMeleeEnemySearchRadiusOverride = gameWorldSettings.waveMeleeEnemySettings.searchRadiusOverride,

					_unitSearchFilterStateDataRW = system.GetComponentDataFromEntity<UnitSearchFilterState>(false),
					_agentStatusDataRW = system.GetComponentDataFromEntity<Components.Navigation.AgentStatus>(false),
					_agentTargetDataRW = system.GetComponentDataFromEntity<Components.Navigation.AgentTarget>(false),
					_enemyLoiteringDataRW = system.GetComponentDataFromEntity<EnemyLoiteringData>(false),
					_attackCooldownDataRW = system.GetComponentDataFromEntity<AttackCooldown>(false),

					_moveHeadingDataRW = system.GetComponentDataFromEntity<Components.RawComponents.MoveHeading>(false),

					_wayTrackPointsBufferRO = system.GetBufferFromEntity<Components.RawComponents.FightComponents.UnitQueueCommand>(true),

					_pickableSpawnerOnDestroyHandleRO = system.GetComponentTypeHandle<PickableSpawnerOnDestroy>(true),
					_enemyResurrectionSkillDataHandleRO = system.GetComponentTypeHandle<EnemyResurrectionSkillData>(true),
					_playerResurrectionSkillDataHandleRO = system.GetComponentTypeHandle<PlayerResurrectionSkillData>(true),
					_updateUnitTargetTaskHandleRO = system.GetComponentTypeHandle<Components.RawComponents.UpdateUnitTargetTask>(true),
					_meteorCastSkillDataHandleRO = system.GetComponentTypeHandle<MeteorCastSkillData>(true),
					_waveHolderReferenceHandleRO = system.GetComponentTypeHandle<WaveHolderReference>(true),
					_lastStandSkillDataHandleRO = system.GetComponentTypeHandle<LastStandSkillData>(true),
					_enemyUnitMetadataHandleRO = system.GetComponentTypeHandle<EnemyUnitMetadata>(true),
					_cavalrySkillDataHandleRO = system.GetComponentTypeHandle<CavalrySkillData>(true),
					_berserkSkillDataHandleRO = system.GetComponentTypeHandle<BerserkSkillData>(true),
					_cocoonSkillDataHandleRO = system.GetComponentTypeHandle<CocoonSkillData>(true),
					_summonSkillDataHandleRO = system.GetComponentTypeHandle<SummonSkillData>(true),
					_inAttackInMoveHandleRO = system.GetComponentTypeHandle<Components.RawComponents.InAttackInMove>(true),
					_healSkillDataHandleRO = system.GetComponentTypeHandle<HealSkillData>(true),
					_withFinalWaveHandleRO = system.GetComponentTypeHandle<WithFinalWave>(true),
					_inForceAttackHandleRO = system.GetComponentTypeHandle<Components.RawComponents.InForceAttack>(true),
					_rageSkillDataHandleRO = system.GetComponentTypeHandle<RageSkillData>(true),
					_unitSizeBaseHandleRO = system.GetComponentTypeHandle<UnitSizeBase>(true),
					_localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
					_meteorCasterHandleRO = system.GetComponentTypeHandle<MeteorCaster>(true),
					_cocoonCasterHandleRO = system.GetComponentTypeHandle<CocoonCaster>(true),
					_enemyResurrectorHandleRO = system.GetComponentTypeHandle<EnemyResurrector>(true),
					_playerResurrectorHandleRO = system.GetComponentTypeHandle<PlayerResurrector>(true),
					_unitOnTowerHandleRO = system.GetComponentTypeHandle<UnitOnTower>(true),
					_inForceCastHandleRO = system.GetComponentTypeHandle<Components.RawComponents.CastSkillsComponents.InForceCast>(true),
					_fightTargetHandleRO = system.GetComponentTypeHandle<FightTarget>(true),
					_skillsDataHandleRO = system.GetComponentTypeHandle<SkillsData>(true),
					_castTargetHandleRO = system.GetComponentTypeHandle<Components.RawComponents.CastSkillsComponents.CastTarget>(true),
					_rangeUnitHandleRO = system.GetComponentTypeHandle<RangeUnit>(true),
					_meleeUnitHandleRO = system.GetComponentTypeHandle<MeleeUnit>(true),
					_inPatrolHandleRO = system.GetComponentTypeHandle<Components.RawComponents.FightComponents.InPatrol>(true),
					_inDefendHandleRO = system.GetComponentTypeHandle<Components.RawComponents.InDefend>(true),
					_summonerHandleRO = system.GetComponentTypeHandle<Summoner>(true),
					_objectIdHandleRO = system.GetComponentTypeHandle<Components.RawComponents.ObjectId>(true),
					_inFightHandleRO = system.GetComponentTypeHandle<Components.RawComponents.InFight>(true),
					_inHoldHandleRO = system.GetComponentTypeHandle<Components.RawComponents.InHold>(true),
					_inCastHandleRO = system.GetComponentTypeHandle<Components.RawComponents.InCast>(true),
					_healerHandleRO = system.GetComponentTypeHandle<Healer>(true),
					_enemyHandleRO = system.GetComponentTypeHandle<Components.Enemy>(true),

					_wayTrackDataHandleRO = system.GetBufferTypeHandle<Components.RawComponents.FightComponents.UnitQueueCommand>(true),

					_projectileObstacleBaseDataRO = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
					_cocoonSkillDataDataRO = system.GetComponentDataFromEntity<CocoonSkillData>(true),
					_delayedDestroyDataRO = system.GetComponentDataFromEntity<Components.RawComponents.DelayedDestroy>(true),
					_explodedInFlyDataRO = system.GetComponentDataFromEntity<Components.RawComponents.ExplodedInFly>(true),
					_localToWorldDataRO = system.GetComponentDataFromEntity<LocalToWorld>(true),
					_unitSizeBaseDataRO = system.GetComponentDataFromEntity<UnitSizeBase>(true),
					_buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
					_unitOnTowerDataRO = system.GetComponentDataFromEntity<Components.RawComponents.UnitOnTower>(true),
					_translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
					_towerPlaceDataRO = system.GetComponentDataFromEntity<TowerPlace>(true),
					_meleeUnitDataRO = system.GetComponentDataFromEntity<MeleeUnit>(true),
					_gateStateDataRO = system.GetComponentDataFromEntity<GateState>(true),
					_rotationDataRO = system.GetComponentDataFromEntity<Rotation>(true),
					_isInsideDataRO = system.GetComponentDataFromEntity<IsInside>(true),
					_unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
					_parentDataRO = system.GetComponentDataFromEntity<Parent>(true),
					_healthDataRO = system.GetComponentDataFromEntity<Health>(true),
					_inCastDataRO = system.GetComponentDataFromEntity<Components.RawComponents.InCast>(true),
					_deadDataRO = system.GetComponentDataFromEntity<Components.RawComponents.Dead>(true),

					_elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,

					_globalMap = globalMapFriendly,
					_globalMapEnemy = globalMapEnemy,

					_entityType = system.GetEntityTypeHandle(),
					_random = system.GetSingleton<ThreadRandomSingleton>().Random,

					_friendsSpatialMapAll = friendsSpatialMapAll,
					_enemiesSpatialMapAll = enemiesSpatialMapAll,
					_enemiesSpatialMapHighPriority = enemiesSpatialMapHighPriority,
					_enemiesSpatialMapMediumPriority = enemiesSpatialMapMediumPriority,
					_enemiesSpatialMapLowPriority = enemiesSpatialMapLowPriority,
					_friendsBuildingSpatialMap = friendsBuildingSpatialMap,
					_enemiesBuildingSpatialMap = enemiesBuildingSpatialMap,
					_projectileObstaclesMap = projectileObstaclesMap,
					_corpsesMap = corpsesMap,
					_enemyCorpsesMap = enemyCorpsesMap,
					_skillsUtility = skillsUtility,
					_prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,

					_gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),

					_projectileAffectUtility = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData>.Get(system),
					_healthAffectUtility = ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>.Get(system),
					_unitAffectUtility = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
					_towerAffectUtility = ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify>.Get(system),

					_pickableSpawnDataMap = ((SharedNativeHandler<ResearchContainer>)system.GetSingleton<ResearchContainerSingleton>()).Container.PickableSpawnDataMap,

					_navigationUtility = navigationUtility,

					_unitFightStateAccessor = unitFightStateAccessor,
					_towerPlacesUtility = TowerPlacesUtility.MetadataRO.Initialize(system),
					_wavesTargetUtility = WavesTargetUtility.Initialize(system),
					_bufferParallel = bufferParallel,

					_populationValue = GameState.CommonState.populationValue,
					_populationMaxValue = GameState.CommonState.populationMaxValue,
				};
			}

			/// <summary>
			/// Each entity in the batch is handled independently. The chunk arrays are fetched once
			/// per batch, and the same CurrentInfo is refilled for each entity rather than rebuilt.
			/// </summary>
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex) {
				NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityType);
				// The generator is taken by reference, so draws made further down, such as the
				// search timer jitter, advance the stored state instead of a throwaway copy.
				ref Unity.Mathematics.Random random = ref _random.GetRandomRef();
				// This is built once from the chunk and the job. InitPerEntityData later
				// overwrites its per-entity part for each index.
				CurrentInfo state = new CurrentInfo(ref batchInChunk, ref this);

				// Unity returns an empty array when the chunk lacks a component. ValueOrDefault
				// depends on that to turn a missing component into its default value instead of an
				// out-of-range read.
				NativeArray<Components.RawComponents.InDefend> inDefends = batchInChunk.GetNativeArray(_inDefendHandleRO);
				NativeArray<LocalToWorld> localToWorlds = batchInChunk.GetNativeArray(_localToWorldHandleRO);
				NativeArray<Components.RawComponents.InForceAttack> inForceAttacks = batchInChunk.GetNativeArray(_inForceAttackHandleRO);
				NativeArray<Components.RawComponents.CastSkillsComponents.InForceCast> inForceCasts = batchInChunk.GetNativeArray(_inForceCastHandleRO);
				NativeArray<Components.RawComponents.FightComponents.InPatrol> inPatrols = batchInChunk.GetNativeArray(_inPatrolHandleRO);
				NativeArray<Components.RawComponents.InAttackInMove> inAttackInMoves = batchInChunk.GetNativeArray(_inAttackInMoveHandleRO);
				NativeArray<Components.Enemy> enemies = batchInChunk.GetNativeArray(_enemyHandleRO);
				NativeArray<RageSkillData> rageSkills = batchInChunk.GetNativeArray(_rageSkillDataHandleRO);
				NativeArray<BerserkSkillData> berserkSkills = batchInChunk.GetNativeArray(_berserkSkillDataHandleRO);
				NativeArray<EnemyUnitMetadata> enemyUnitMetadatas = batchInChunk.GetNativeArray(_enemyUnitMetadataHandleRO);
				NativeArray<UnitSizeBase> unitSizes = batchInChunk.GetNativeArray(_unitSizeBaseHandleRO);
				NativeArray<Components.RawComponents.CastSkillsComponents.CastTarget> castTargets = batchInChunk.GetNativeArray(_castTargetHandleRO);
				NativeArray<FightTarget> fightTargets = batchInChunk.GetNativeArray(_fightTargetHandleRO);
				NativeArray<SkillsData> skillsDatas = batchInChunk.GetNativeArray(_skillsDataHandleRO);
				NativeArray<Components.RawComponents.ObjectId> objectIds = batchInChunk.GetNativeArray(_objectIdHandleRO);
				NativeArray<PickableSpawnerOnDestroy> pickableSpawners = batchInChunk.GetNativeArray(_pickableSpawnerOnDestroyHandleRO);

				// Counts only entities whose processing finished without throwing. Failed entities
				// are counted separately through UngodlyStats.Fail.
				int processedCount = 0;
				for (int index = 0; index < entities.Length; index++) {
					// The try is per entity, so one failing unit neither stops the loop nor leaves
					// the rest of the batch unprocessed.
					try {
						state.InitPerEntityData(entities[index], batchIndex, ref this,
							ValueOrDefault(inDefends, index),
							ValueOrDefault(localToWorlds, index),
							ValueOrDefault(inForceAttacks, index),
							ValueOrDefault(inForceCasts, index),
							ValueOrDefault(inPatrols, index),
							ValueOrDefault(inAttackInMoves, index),
							ValueOrDefault(enemies, index),
							ValueOrDefault(rageSkills, index),
							ValueOrDefault(berserkSkills, index),
							ValueOrDefault(enemyUnitMetadatas, index),
							ValueOrDefault(unitSizes, index),
							ValueOrDefault(castTargets, index),
							ValueOrDefault(fightTargets, index),
							ValueOrDefault(skillsDatas, index),
							ValueOrDefault(objectIds, index),
							ValueOrDefault(pickableSpawners, index));
						// Runs before ProcessUnit, so the decision logic sees whatever this step
						// sets up on the state.
						UngInitEntity(ref state);
						ProcessUnit(ref state, ref random);
						processedCount++;
					}
					catch (Exception exception) {
						UngodlyStats.Fail(ref UngodlyStats.AiErrors, exception);
					}
				}
				// Batches can run on several worker threads at once, so the shared tick counter is
				// updated atomically. It is updated once per batch with the batch total, not once
				// per entity.
				Interlocked.Add(ref UngodlyStats.AiTicks, processedCount);
			}

			/// <summary>
			/// For example, in a chunk without InDefend, every index yields default(InDefend). A
			/// non-empty array is assumed to have one element per entity in the chunk, so index
			/// stays in range.
			/// </summary>
			private static T ValueOrDefault<T>(NativeArray<T> values, int index) where T : struct {
				return values.Length > 0 ? values[index] : default;
			}

			/// <summary>
			/// Picks at most one course of action per call, in this order: cast skills, then forced
			/// attack, then the current fight target, then a new search. The search timer is
			/// rescheduled first whenever the search tick is set, whichever branch runs afterwards.
			/// </summary>
			private void ProcessUnit(ref CurrentInfo state, ref Unity.Mathematics.Random random) {
				if (_unitFightStateAccessor.StateSwitchInProgress(state.Entity)) {
					return; // In the process of switching
				}

				// Rescheduling happens before the cast check returns early, so casters and units
				// that are neither melee nor range also get their timer pushed forward.
				if (state.SearchTick) {
					ResetSearchTick(ref state, ref random, false);
				}

				if (ProcessCastSkills(ref state, ref random)) {
					return;
				}
				else if (!state.IsMelee && !state.IsRange) {
					return; // Only melee and range have fight systems here
				}

				// A forced attack overrides any existing fight target. While an attack or a cast
				// is under way, nothing is changed for the forced target.
				if (state.InForceAttack) {
					if (!state.AttackInProgress && !state.InCast) {
						ProcessInForceAttack(ref random, ref state);
					}
				}
				else if (state.HasFightTarget) {
					if (!state.AttackInProgress && !state.InCast) {
						ProcessRegularFightTarget(ref random, ref state);
					}
					else if (state.AttackInProgress && state.InAttackInMove) {
						StopUnit(ref state, true);
					}
				}
				else if (state.SearchFiler != 0) {
					// A non-zero search filter alone is not enough. The search also waits for the
					// search tick and for any running cast to end.
					if (!state.InCast && state.SearchTick) {
						ProcessRegularSearch(ref random, ref state);
					}
				}
			}

			/// <summary>
			/// Units without UnitSearchFilterState are left untouched. Otherwise the next search
			/// time is elapsed time plus a factor drawn from [0.8, 1.2) times the interval scale,
			/// which varies each unit's interval by up to 20 percent. For example, elapsed 10,
			/// scale 0.5 and a draw of 1.1 give 10.55. With forImmediateSearch the timer is written
			/// as 0 instead.
			/// </summary>
			private void ResetSearchTick(ref CurrentInfo state, ref Unity.Mathematics.Random random, bool forImmediateSearch) {
				if (_unitSearchFilterStateDataRW.HasComponent(state.Entity)) {
					UnitSearchFilterState unitSearchFilterState = _unitSearchFilterStateDataRW[state.Entity];
					unitSearchFilterState.searchTimer = forImmediateSearch ? 0f : _elapsedTime + (random.NextFloat(0.8f, 1.2f) * _ungTune.SearchIntervalScale);
					_unitSearchFilterStateDataRW[state.Entity] = unitSearchFilterState;
				}
			}
			/// <summary>
			/// Nothing is tried until the cooldown between skills has run out, that is, until it is
			/// zero or below. Skills are tried in the fixed order Heal, EnemyResurrection,
			/// AllyResurrection, Summon, Meteor, Cocoon, and the first one that claims the unit
			/// ends the check. Returning true makes ProcessUnit skip all melee and range fight
			/// logic for this tick.
			/// </summary>
			private bool ProcessCastSkills(ref CurrentInfo state, ref Unity.Mathematics.Random random) {
				if (state.IsCaster && state.SkillsData.castBetweenSkillsCooldown <= 0f) {

					if (state.SkillEnabled(UnitSkillType.Heal) && ProcessCastSkill(ref state, ref random, UnitSkillType.Heal))
						return true;
					else if (state.SkillEnabled(UnitSkillType.EnemyResurrection) && ProcessCastSkill(ref state, ref random, UnitSkillType.EnemyResurrection))
						return true;
					else if (state.SkillEnabled(UnitSkillType.AllyResurrection) && ProcessCastSkill(ref state, ref random, UnitSkillType.AllyResurrection))
						return true;
					else if (state.SkillEnabled(UnitSkillType.Summon) && ProcessCastSkill(ref state, ref random, UnitSkillType.Summon))
						return true;
					else if (state.SkillEnabled(UnitSkillType.Meteor) && ProcessCastSkill(ref state, ref random, UnitSkillType.Meteor))
						return true;
					else if (state.SkillEnabled(UnitSkillType.Cocoon) && ProcessCastSkill(ref state, ref random, UnitSkillType.Cocoon))
						return true;
				}

				return false;
			}

			/// <summary>
			/// Returns false when the skill is on cooldown or nothing was found, so the next skill
			/// in the order gets its turn. A forced cast or an existing cast target claims the unit
			/// even when an attack or a cast in progress prevents any action this tick. Auto-cast
			/// claims it only when the search succeeds.
			/// </summary>
			private bool ProcessCastSkill(ref CurrentInfo state, ref Unity.Mathematics.Random random, UnitSkillType skillType) {
				if (state.CastInCooldown(skillType)) {
					return false;
				}

				if (state.InForceCast(skillType)) {
					if (!state.AttackInProgress && !state.InCast) {
						// The forced cast handler reads the skill type from the forced cast data
						// rather than from the skillType argument checked above.
						ProcessInForceCast(ref random, ref state);
					}
					return true; // Process only inForceCast, skip regular cast search
				}
				else if (state.HasCastTarget(skillType)) {
					if (!state.AttackInProgress && !state.InCast) {
						ProcessCastTarget(ref random, ref state);
					}
					return true; // Process only castTarget, skip regular cast search
				}
				else if (state.AutoCastEnabled(skillType) && !state.AttackInProgress && !state.InCast) {
					if (ProcessRegularCastSearch(ref random, ref state, skillType)) {
						return true;
					}
				}

				return false;
			}

			private void ProcessInForceCast(ref Unity.Mathematics.Random random, ref CurrentInfo state) {
				Entity targetEntity = state.InForceCastData.target;
				// The trailing arguments mark this as a forced check for the forced skill. An
				// invalid target ends processing before any fight state switch is opened.
				if (TargetInvalid(targetEntity, ref state, ref random, true, state.InForceCastData.skillType)) {
					return;
				}

				CalculateChecksWithCastTarget(ref state, targetEntity, state.InForceCastData.skillType, out float2 targetPosition, out float2 pathPosition, out float targetDistanceSq, out bool tooClose, out bool inCastRange, out bool inSearchRange, out bool pathRequested);

				// From here every branch falls through to EndStateSwitch, since none of them
				// returns. That keeps the switch that ProcessUnit checks from staying open. The
				// state's FightState carries the value being edited until it is written back.
				state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
				// With no cast target yet for the skill, the target is set at once with the
				// computed distance and positions, and no range checks are made on this tick.
				if (!state.HasCastTarget(state.InForceCastData.skillType)) { // Instant setup
					SetCastTarget(targetEntity, targetDistanceSq, targetPosition, pathPosition, ref state, state.InForceCastData.skillType);
				}
				else if (!inCastRange && state.IsOnTower) {
					ResetUnitTargets(ref state, ref random, true);
				}
				else if (!inCastRange && !pathRequested) {
					// A path is requested toward the target's move position only when it maps to
					// the unit's recorded area id.
					if (_globalMap.GetAreaIdByPosition(pathPosition) == state.AreaId)
						RequestPath(ref state, pathPosition);
				}
				else if (tooClose) { // Inside the minimum range
					ResetUnitTargets(ref state, ref random, true);
				}
				else if (!state.InCast && inCastRange) {
					SetCast(ref state, targetPosition, state.InForceCastData.skillType);
				}
				_unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
			}

			/// <summary>
			/// Mirrors the forced cast flow but for attacks, and adds a line-of-sight check before
			/// the fight starts. Note that CalculateChecksWithTarget takes the path position before
			/// the target position, the reverse of the cast variant.
			/// </summary>
			private void ProcessInForceAttack(ref Unity.Mathematics.Random random, ref CurrentInfo state) {
				Entity targetEntity = state.InForceAttackData.target;
				// Attacks have no skill, so the default skill type is passed alongside the forced
				// flag.
				if (TargetInvalid(targetEntity, ref state, ref random, true, default(UnitSkillType))) {
					return;
				}

				CalculateChecksWithTarget(ref state, targetEntity, out float2 pathPosition, out float2 targetPosition, out float targetDistanceSq, out bool tooClose, out _, out bool inAttackRange, out _, out bool pathRequested);

				state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
				// The first pass only sets the fight target from the computed distance and path
				// position. Movement, range and sight are handled on later ticks once
				// HasFightTarget is true.
				if (!state.HasFightTarget) { // Instant setup
					SetFightTarget(targetEntity, targetDistanceSq, pathPosition, ref state, ref random);
				}
				else if (!inAttackRange && state.IsOnTower) {
					ResetUnitTargets(ref state, ref random, true);
				}
				else if (!inAttackRange && !pathRequested) {
					// Unlike the forced cast, the path here is requested toward the target's move
					// position with no area check.
					RequestPath(ref state, pathPosition);
				}
				else if (tooClose) { // Inside the minimum range
					ResetUnitTargets(ref state, ref random, true);
				}
				else if (inAttackRange && !LineOfSightToTargetClear(ref state, targetEntity, targetPosition.ToF3())) {
					if (state.IsOnTower) {
						ResetUnitTargets(ref state, ref random, false);
					}
					else if (!pathRequested) {
						RequestPath(ref state, pathPosition);
					}
				}
				else if (!state.InFight && inAttackRange) {
					SetFight(ref state, ref random);
				}
				_unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
			}
		}
	}
}
