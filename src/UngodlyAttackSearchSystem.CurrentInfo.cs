/*
 * Per-unit search state and the jobs that prepare shared data for the attack search.
 * InitPerEntityData fills a CurrentInfo with one unit's effective attack rate, ranges, cached
 * components, skill data and the spatial maps it should search. CastRangeMin and CastRangeMax use
 * the tower values stored there. ClearBuildingsJob empties the two building maps and
 * PopulateBuildingsJob refills them. PopulateUnitsJob sorts units into side and power-tier maps,
 * and CleanupJob drops the UnreachableTarget state. UngPrepareIncomingJob clears and sizes the
 * incoming-damage map before IncomingJob fills it through a parallel writer.
 */
using System;
using System.Runtime.CompilerServices;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Components.Structs;
using DNO.DebugAndSettings;
using Pathfinding;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Systems.UnitDirectControl;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;
using UnitSkillType = Utility.EnumsStorage.UnitSkillType;
using UnitFightStates = Utility.EnumsStorage.UnitFightStates;

namespace UngodlyDNO
{
    public partial class UngodlyAttackSearchSystem : SystemBaseSimulation
    {
        internal partial struct SearchJob : IJobEntityBatch
        {
            private partial struct CurrentInfo
            {
                /// <summary>
                /// Meteor is the only listed type with a nonzero minimum. On a tower it is the
                /// larger of the tower's minimum and the skill's own, so tower 6 and skill 4 give
                /// 6. Any type not listed throws NotImplementedException.
                /// </summary>
                public float CastRangeMin(UnitSkillType skillType)
                {
                    return skillType switch
                    {
                        UnitSkillType.Heal => 0,
                        UnitSkillType.Summon => 0,
                        UnitSkillType.AllyResurrection => 0,
                        UnitSkillType.EnemyResurrection => 0,
                        UnitSkillType.Meteor => IsOnTower ? math.max(_towerMinRange, _meteorCastSkill.castRangeMin) : _meteorCastSkill.castRangeMin,
                        UnitSkillType.Cocoon => 0,
                        _ => throw new NotImplementedException($"'{skillType}' type not implement cast range min!")
                    };
                }
                
                /// <summary>
                /// On a tower, Meteor's maximum is scaled by 1 plus the tower range modifier, so 20
                /// with modifier 0.25 gives 25. The other five listed types return their skill's
                /// stored maximum, and unlisted types throw.
                /// </summary>
                public float CastRangeMax(UnitSkillType skillType)
                {
                    return skillType switch
                    {
                        UnitSkillType.EnemyResurrection => _enemyResurrectionSkill.castRangeMax,
                        UnitSkillType.AllyResurrection => _playerResurrectionSkill.castRangeMax,
                        UnitSkillType.Heal => _healSKill.castRangeMax,
                        UnitSkillType.Summon => _summonSkill.castRangeMax,
                        UnitSkillType.Cocoon => _cocoonSkill.castRangeMax,
                        UnitSkillType.Meteor => IsOnTower ? _meteorCastSkill.castRangeMax * (1f + _towerMaxRangeModify) : _meteorCastSkill.castRangeMax,
                        _ => throw new NotImplementedException($"'{skillType}' type not implement cast range max!")
                    };
                }

                /// <summary>
                /// Skill types are tested as bit flags. These checks are true when any bit of the
                /// given type overlaps the stored mask, so a combined type asks whether any of its
                /// members match.
                /// </summary>
                public bool CastInCooldown(UnitSkillType skillType) => (_castInCooldown & skillType) != 0;
                public bool InForceCast(UnitSkillType skillType) => (_inForceCastData.skillType & skillType) != 0;
                public bool HasCastTarget(UnitSkillType skillType) => (_castTargetData.skillType & skillType) != 0;
                public bool AutoCastEnabled(UnitSkillType skillType) => _skillsData.AutoCastEnabled(skillType);
                /// <summary>
                /// A skill is enabled only when its bit is in the enabled mask and absent from the
                /// per-unit blocked mask. The enabled mask is filled only for casters later in
                /// InitPerEntityData.
                /// </summary>
                public bool SkillEnabled(UnitSkillType skillType) => (_enabledSkillsMask & skillType) != 0 && (_skillsData.blockedPerUnitSkills & skillType) == 0;
                
                public void InitPerEntityData(Entity e, int batchIndex, ref SearchJob jobData, InDefend inDefend, LocalToWorld localToWorld, InForceAttack inForceAttack, InForceCast inForceCast, InPatrol inPatrolData, InAttackInMove inAttackInMoveData, Enemy enemyData, RageSkillData rageSkillData, BerserkSkillData berserkSkillData, EnemyUnitMetadata enemyUnitMetadata, UnitSizeBase unitSizeBase, CastTarget castTargetData, FightTarget fightTargetData, SkillsData skillsData, ObjectId objectId, PickableSpawnerOnDestroy pickableSpawnerOnDestroy)
                {
                    _batchIndex = batchIndex;
                    
                    _e = e;
                    _unitData = jobData._unitAffectUtility.GetData(e);
                    _unitSizeData = unitSizeBase.value.Value;
                    _objectId = objectId.value;

                    // Power stays 0 unless the unit has a fight target and that target still has
                    // UnitBase, in which case the target's power level is read.
                    _currentTargetPower = 0;
                    
                    if (_hasFightTarget && jobData._unitBaseDataRO.HasComponent(fightTargetData.Target))
                        _currentTargetPower = jobData._unitBaseDataRO[fightTargetData.Target].value.Value.powerLevel;
                    
                    // Speed multipliers stack multiplicatively. For example, a rate of 2 with rage
                    // at 0.5 and berserk at 0.8 gives 0.8. They must be applied before attackRate
                    // is used for the attack cooldown below.
                    if (_hasRageSkillData)
                    {
                        var rageSkill = new RageSkill();
                        
                        if (rageSkillData.IsInActiveState())
                        {
                            jobData._skillsUtility.GetSkillData(e, ref rageSkill);
                            _unitData.attackRate = _unitData.attackRate * rageSkill.attackSpeedMultiplier;
                        }
                    }

                    if (_hasBerserkSkillData)
                    {
                        var berserkSkill = new BerserkSkill();
                        
                        if (berserkSkillData.IsInActiveState())
                        {
                            jobData._skillsUtility.GetSkillData(e, ref berserkSkill);
                            _unitData.attackRate = _unitData.attackRate * berserkSkill.attackSpeedMultiplier;
                        }
                    }

                    // Unlike rage and berserk, the last-stand multiplier is applied whenever the
                    // data is present, with no active-state check.
                    if (_hasLastStandSkillData)
                    {
                        var lastStandSkill = new LastStandSkill();
                        jobData._skillsUtility.GetSkillData(e, ref lastStandSkill);
                        _unitData.attackRate = _unitData.attackRate * lastStandSkill.attackSpeedMultiplier;
                    }
                    
                    if (_hasCastTarget)
                    {
                        _castTargetData = castTargetData;
                    }
                    
                    if (_hasFightTarget)
                    {
                        _fightTargetData = fightTargetData;
                    }

                    if (_hasPickableSpawnerOnDestroy)
                    {
                        _pickableSpawnerOnDestroy = pickableSpawnerOnDestroy;
                    }

                    _hasAttackCooldown = jobData._attackCooldownDataRW.HasComponent(e);
                    
                    if (_hasAttackCooldown)
                    {
                        // When a melee swing has started outside a fight, the cooldown is set to
                        // the full attack rate. The attack-in-progress check below then does not
                        // see the unit as mid-attack.
                        if (jobData._attackCooldownDataRW[e].IsMeleeAttackStarted && !InFight)
                        {
                            var attackCooldown = jobData._attackCooldownDataRW[e];
                            attackCooldown.value = _unitData.attackRate;
                            jobData._attackCooldownDataRW[e] = attackCooldown;
                        }
                    }
                    
                    // Uses the attack rate after all multipliers. Rate 1.5 with cooldown 0.6
                    // counts as mid-attack; after the reset above the cooldown equals the rate, so
                    // it does not.
                    _attackInProgress = _hasAttackCooldown && jobData._attackCooldownDataRW[e].value < _unitData.attackRate;
                    _navigationAgentTarget = jobData._agentTargetDataRW[e];
                    _navigationAgentStatus = jobData._agentStatusDataRW[e];
                    _position = jobData._translationDataRO[e].Value;
                    _rotation = jobData._rotationDataRO[e].Value;
                    // Forward is flattened to the ground plane; normalizesafe returns zero when
                    // the flat vector has zero length.
                    _forward = math.normalizesafe(localToWorld.Forward.xz);
                    _worldToLocal = math.inverse(localToWorld.Value);
                    // The area is looked up from the region found at the unit's ground position,
                    // so the region must be resolved first.
                    _regionId = jobData._globalMap.GetRegionIdByPosition(_position.xz);
                    _areaId = jobData._globalMap.GetAreaIdByRegion(_regionId);
                    _searchFiler = jobData._unitSearchFilterStateDataRW[e].currentFilter;
                    // The search is due once the filter's timer is at or below elapsed time; a
                    // timer of 10 at elapsed 10 already ticks.
                    _searchTick = jobData._unitSearchFilterStateDataRW[e].searchTimer <= jobData._elapsedTime;

                    // Ranges start from the unit's data and are then adjusted by hold or tower and
                    // finally by radius, in that order.
                    _attackRangeMin = _unitData.minAttackRange;
                    _attackRangeMax = _unitData.maxAttackRange;
                    _attackSearchRangeMax = _unitData.maxTargetSearchRange;
                    
                    _hasLoiteringData = jobData._enemyLoiteringDataRW.HasComponent(e);
                    
                    if (_isEnemy)
                    {
                        _enemyData = enemyData;
                    }

                    if (_hasEnemyUnitMetadata)
                    {
                        _enemyUnitMetadata = enemyUnitMetadata;
                    }
                    
                    if (_inAttackInMove)
                    {
                        _inAttackInMoveData = inAttackInMoveData;
                    }

                    if (_inPatrol)
                        _inPatrolData = inPatrolData;

                    if (_inForceAttack)
                    {
                        _inForceAttackData = inForceAttack;
                    }

                    if (_inForceCast)
                    {
                        _inForceCastData = inForceCast;
                    }
            
                    if (_inDefend)
                    {
                        _defendAnchor = inDefend.defendAnchor;
                        _defendIgnore = inDefend.IsNull;
                    }

                    // A melee unit on hold with no attack-move, force-cast, patrol or force-attack
                    // order searches only 3 beyond its maximum attack range, so 2 becomes 5 before
                    // the radius is added. This branch comes first, so the tower adjustments are
                    // skipped when it applies.
                    if (_inHold && _isMelee && !_inAttackInMove && !_inForceCast && !_inPatrol && !_inForceAttack)
                    {
                        _attackSearchRangeMax = _unitData.maxAttackRange + 3f;
                    }
                    else if (_isOnTower)
                    {
                        // A tower raises the minimum range to its minimum for the unit's size
                        // class. It scales the maximum by 1 plus the tower range modifier and
                        // lifts the search range to at least that maximum. Max 10, modifier 0.2
                        // and search 8 give max 12 and search 12.
                        var relatedPlacesEntity = jobData._unitOnTowerDataRO[e].PlacesHolder;
                        _towerEntity = jobData._towerPlacesUtility.GetTowerReference(relatedPlacesEntity).Value;
                        var tower = jobData._towerPlaceDataRO[_towerEntity];
                        var towerModify = jobData._towerAffectUtility.GetData(_towerEntity);
                        var towerRange = 0f;
                        // A size class other than Small, Middle or Big leaves the tower minimum at
                        // 0, so the unit's own minimum stands.
                        if (jobData._unitSizeBaseDataRO[e].value.Value.UnitTowerSize == EnumsStorage.UnitTowerSize.Small)
                        {
                            towerRange = tower.Blob.Value.smallUnitMinRange;
                        }
                        else if (jobData._unitSizeBaseDataRO[e].value.Value.UnitTowerSize == EnumsStorage.UnitTowerSize.Middle)
                        {
                            towerRange = tower.Blob.Value.middleUnitMinRange;
                        }
                        else if (jobData._unitSizeBaseDataRO[e].value.Value.UnitTowerSize == EnumsStorage.UnitTowerSize.Big)
                        {
                            towerRange = tower.Blob.Value.bigUnitMinRange;
                        }
                        
                        _attackRangeMin = math.max(_attackRangeMin, towerRange);
                        _attackRangeMax = _attackRangeMax + _attackRangeMax * towerModify.range;
                        _attackSearchRangeMax = math.max(_attackSearchRangeMax, _attackRangeMax);
                        // Kept so CastRangeMin and CastRangeMax apply the same tower rules to
                        // Meteor; they are only set in this branch.
                        _towerMinRange = towerRange;
                        _towerMaxRangeModify = towerModify.range;
                    }

                    // The unit's radius extends both maxima after every other adjustment; range 12
                    // with radius 0.5 becomes 12.5. The minimum range gets no radius.
                    _attackRangeMax = _attackRangeMax + jobData._unitSizeBaseDataRO[e].value.Value.radius;
                    _attackSearchRangeMax = _attackSearchRangeMax + jobData._unitSizeBaseDataRO[e].value.Value.radius;

                    // Squared ranges let later checks compare squared distances without taking a
                    // square root.
                    _attackRangeMinSq = math.pow(_attackRangeMin, 2);
                    _attackRangeMaxSq = math.pow(_attackRangeMax, 2);
                    _attackSearchRangeMaxSq = math.pow(_attackSearchRangeMax, 2);
                    
                    // The siege search radius is the final attack range widened by
                    // SEARCH_SIEGE_RADIUS, kept squared like the others.
                    _emptySiegeSearchRadiusSq = math.pow(_attackRangeMax + SEARCH_SIEGE_RADIUS, 2);

                    if (_isCaster)
                    {
                        _skillsData = skillsData;
                    }
                    
                    if (_isHealer)
                    {
                        jobData._skillsUtility.GetSkillData(e, ref _healSKill);
                    }
                
                    if (_isSummoner)
                    {
                        jobData._skillsUtility.GetSkillData(e, ref _summonSkill);
                    }
                    
                    if (_isEnemyResurrector)
                    {
                        jobData._skillsUtility.GetSkillData(e, ref _enemyResurrectionSkill);
                    }
                    
                    if (_isPlayerResurrector)
                    {
                        jobData._skillsUtility.GetSkillData(e, ref _playerResurrectionSkill);
                    }
                    
                    if (_isMeteorCaster)
                    {
                        jobData._skillsUtility.GetSkillData(e, ref _meteorCastSkill);
                    }

                    if (_isCocoonCaster)
                    {
                        jobData._skillsUtility.GetSkillData(e, ref _cocoonSkill);
                    }
                    
                    if (_isCavalry)
                    {
                        jobData._skillsUtility.GetSkillData(e, ref _cavalrySkill);
                    }
                    
                    // The enabled-skills mask read here is what SkillEnabled tests against.
                    if (_isCaster)
                    {
                        jobData._skillsUtility.GetEnabledSkillsMask(e, ref _enabledSkillsMask);
                    }

                    if (_isRange)
                    {
                        // Only ranged units with projectile research data read the obstacle flag;
                        // for others the field is not assigned here.
                        if (jobData._projectileAffectUtility.HasBaseComponent(e))
                        {
                            _ignoreTargetsBehindObstacles = jobData._projectileAffectUtility.GetData(e).ignoreTargetsBehindObstacles;
                        }
                    }
                    
                    // Enemies search the friendly map and friends search the enemy map. The
                    // power-tier maps are assigned only to non-enemy units, since PopulateUnitsJob
                    // tiers only enemies.
                    _map = _isEnemy ? jobData._friendsSpatialMapAll : jobData._enemiesSpatialMapAll;

                    if (!_isEnemy)
                    {
                        _mapEnemyHighPriority = jobData._enemiesSpatialMapHighPriority;
                        _mapEnemyMediumPriority = jobData._enemiesSpatialMapMediumPriority;
                        _mapEnemyLowPriority = jobData._enemiesSpatialMapLowPriority;
                    }

                    // _mapFriendly is the unit's own side, the reverse of _map.
                    _mapFriendly = !_isEnemy ? jobData._friendsSpatialMapAll : jobData._enemiesSpatialMapAll;
                    _mapBuildings = _isEnemy ? jobData._friendsBuildingSpatialMap : jobData._enemiesBuildingSpatialMap;

                    // No enemies means both the opposing unit map and the opposing building map
                    // report a CurrentDetailCount of zero.
                    _noEnemies = _map.CurrentDetailCount == 0 && _mapBuildings.CurrentDetailCount == 0;
                }
            }
        }
        
        /// <summary>
        /// Sorts buildings into the two building spatial maps using their current map bounds. Enemy
        /// buildings always go to the enemy map. Other buildings go to the friendly map only if
        /// they are not under construction or already have some work done.
        /// </summary>
        internal struct PopulateBuildingsJob : IJobEntityBatch
        {
            public SpatialSearchMap friendsBuildingSpatialMap;
            public SpatialSearchMap enemiesBuildingSpatialMap;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<BuildingBase> __buildingBaseDataTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<Enemy> __Components_Enemy_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<InConstruction>
                __Components_RawComponents_InConstruction_FromEntity;
            
            [ReadOnly] public ComponentDataFromEntity<ConstructionWorkCollector> __Components_RawComponents_ConstructionWorkCollector_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, in BuildingBase buildingBaseData)
            {
                // math.all is true only when every component of the bounds is zero; such buildings
                // are added to neither map.
                if (!math.all(buildingBaseData.currentMapWorldBounds == 0))
                {
                    if (__Components_Enemy_FromEntity.HasComponent(e))
                    {
                        enemiesBuildingSpatialMap.Add(e, buildingBaseData.currentMapWorldBounds);
                        return;
                    }
                    // A building with InConstruction is read for ConstructionWorkCollector, so it
                    // needs that component. With zero work done it stays out of the friendly map.
                    if (!__Components_RawComponents_InConstruction_FromEntity.HasComponent(e) || __Components_RawComponents_ConstructionWorkCollector_FromEntity[e].WorkAmountDone > 0)
                    {
                        friendsBuildingSpatialMap.Add(e, buildingBaseData.currentMapWorldBounds);
                    }
                }
            }
            
            /// <summary>
            /// Each batch entity is paired with its BuildingBase by index.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var chunkEntityArray = chunk.GetNativeArray(__eTypeHandle);
                var chunkBaseDataNativeArray = chunk.GetNativeArray(__buildingBaseDataTypeHandle);
                var count = chunk.Count;
                for (var i = 0; i != count; i++)
                    OriginalLambdaBody(chunkEntityArray[i], chunkBaseDataNativeArray[i]);
            }
        }
        
        /// <summary>
        /// Puts every unit into one side map at its xz position. Enemies that also have UnitBase go
        /// into one power tier: at or above HIGH_POWER_LEVEL_START is high, at or above
        /// MEDIUM_POWER_LEVEL_START medium, otherwise low. Enemies without UnitBase are in the
        /// all-enemies map but in no tier.
        /// </summary>
        internal struct PopulateUnitsJob : IJobEntityBatch
        {
            public SpatialSearchMap enemiesSpatialMapHighPriority;
            public SpatialSearchMap enemiesSpatialMapMediumPriority;
            public SpatialSearchMap enemiesSpatialMapLowPriority;

            public SpatialSearchMap friendsSpatialMapAll;
            public SpatialSearchMap enemiesSpatialMapAll;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<Enemy> __Components_Enemy_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, in Translation translation)
            {
                if (__Components_Enemy_FromEntity.HasComponent(e))
                {
                    // AddParallel is used here, unlike the Add calls for buildings, so this job
                    // writes through the maps' parallel path.
                    enemiesSpatialMapAll.AddParallel(translation.Value.xz, e);
                        
                    if (__Components_UnitBase_FromEntity.HasComponent(e))
                    {
                        var powerLevel = __Components_UnitBase_FromEntity[e].value.Value.powerLevel;
                        if (powerLevel >= HIGH_POWER_LEVEL_START)
                        {
                            enemiesSpatialMapHighPriority.AddParallel(translation.Value.xz, e);
                        }
                        else if (powerLevel >= MEDIUM_POWER_LEVEL_START)
                        {
                            enemiesSpatialMapMediumPriority.AddParallel(translation.Value.xz, e);
                        }
                        else 
                        {
                            enemiesSpatialMapLowPriority.AddParallel(translation.Value.xz, e);
                        }
                    }
                }
                else
                {
                    friendsSpatialMapAll.AddParallel(translation.Value.xz, e);
                }
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var chunkEntityArray = chunk.GetNativeArray(__eTypeHandle);
                var chunkTranslationArray = chunk.GetNativeArray(__translationTypeHandle);
                var count = chunk.Count;
                for (var i = 0; i != count; i++)
                    OriginalLambdaBody(chunkEntityArray[i], chunkTranslationArray[i]);
            }
        }
        
        /// <summary>
        /// Removes UnreachableTarget from the fight state of every entity in the batch.
        /// </summary>
        internal struct CleanupJob : IJobEntityBatch
        {
            /// <summary>
            /// NativeDisableParallelForRestriction lifts the safety check that would stop parallel
            /// batches writing through this accessor to arbitrary entities.
            /// </summary>
            [NativeDisableParallelForRestriction] public UnitFightState.Accessor unitFightStateAccessor;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e)
            {
                // The state is edited on the copy from BeginStateSwitch and handed back to
                // EndStateSwitch for the same entity.
                var state = unitFightStateAccessor.BeginStateSwitch(e);
                state.RemoveState(UnitFightStates.UnreachableTarget);
                unitFightStateAccessor.EndStateSwitch(e, ref state);
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var chunkEntityArray = chunk.GetNativeArray(__eTypeHandle);
                var count = chunk.Count;
                for (var i = 0; i != count; i++)
                    OriginalLambdaBody(chunkEntityArray[i]);
            }
        }

        /// <summary>
        /// Empties both building maps so PopulateBuildingsJob can refill them from current bounds.
        /// </summary>
        internal struct ClearBuildingsJob : IJob
        {
            public SpatialSearchMap friendsBuildingSpatialMap;
            public SpatialSearchMap enemiesBuildingSpatialMap;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                friendsBuildingSpatialMap.Clear();
                enemiesBuildingSpatialMap.Clear();
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Incoming-damage accumulation for the overkill term.
        /// </summary>
        internal struct UngPrepareIncomingJob : IJob
        {
            public NativeParallelMultiHashMap<Entity, float> Incoming;
            /// <summary>
            /// Minimum capacity the incoming map should have before IncomingJob writes to it.
            /// </summary>
            public int Capacity;

            public void Execute()
            {
                // Clearing drops all entries. Capacity is only ever raised here, so a smaller
                // request leaves the map's current size.
                Incoming.Clear();
                if (Incoming.Capacity < Capacity)
                    Incoming.Capacity = Capacity;
            }
        }

        /// <summary>
        /// For each attacker with a non-null fight target, adds one damage-rate estimate under the
        /// target's key. A target hit by three units therefore gets three entries, and a reader
        /// sums them.
        /// </summary>
        internal struct IncomingJob : IJobEntityBatch
        {
            [ReadOnly] public EntityTypeHandle EntityType;
            [ReadOnly] public ComponentTypeHandle<FightTarget> FightTargetH;
            [ReadOnly] public ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> UnitAffect;
            public NativeParallelMultiHashMap<Entity, float>.ParallelWriter Incoming;

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(EntityType);
                var targets = batchInChunk.GetNativeArray(FightTargetH);
                for (var i = 0; i < entities.Length; i++)
                {
                    Entity target = targets[i].Target;
                    if (target == Entity.Null) continue;
                    try
                    {
                        UnitBaseData ud = UnitAffect.GetData(entities[i]);
                        // The estimate is damage per attack interval, with the divisor floored at
                        // 0.1 so a zero rate cannot divide by zero. When the rate
                        // is above the floor, damage 12 at rate 2 adds 6.
                        Incoming.Add(target, ud.damage / math.max(ud.attackRate, 0.1f));
                    }
                    catch (Exception ex) { UngodlyStats.Fail(ref UngodlyStats.AiErrors, ex); }
                }
            }
        }
    }
}
