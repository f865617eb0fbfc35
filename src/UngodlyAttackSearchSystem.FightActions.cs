/*
 * Turns a found target into unit actions inside the per-batch search job, and adds a
 * utility-scored unit search to the job. SetFightTarget records a FightTarget, widens the attack
 * range by the target's radius, and then either requests a path or calls SetFight. SetFight either
 * self-destructs a melee kamikaze unit or enters the fight. Structural changes go through
 * _bufferParallel keyed by BatchIndex, while agent status, agent target and move-heading data are
 * written in place. When _ungTune.Utility is on, ProcessClosestUnitSearchTarget scores candidates
 * with UngScore and stores the best score and range in CurrentInfo. UngRangedPrefers later reads
 * those values, and UngInitEntity resets them.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions.Structs;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Systems.UnitDirectControl;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using static Utility.EnumsStorage;

/// <summary>
/// AttackSearchSystem + UtilityAI target scoring.
/// Replaces the "nearest acceptable" pick with a curve-weighted best candidate. Gated on
/// AiTuning.Utility — with it off the vanilla nearest-first search runs unchanged.
/// </summary>
namespace UngodlyDNO
{
    public partial class UngodlyAttackSearchSystem : SystemBaseSimulation
    {
        internal partial struct SearchJob : IJobEntityBatch
        {
                // kamikaze skill for melee units
                private bool ProcessMeleeKamikazeSkill(ref CurrentInfo state, ref Random random)
                {
                    // Returning false tells SetFight to take the normal InFight path, so only
                    // melee units with the enabled skill ever self-destruct here.
                    if (!state.IsMelee)
                        return false;
                    if (!_skillsUtility.HasEnabledSkill(state.Entity, UnitSkillType.KamikazeSkill))
                        return false;

                    // Dead is queued in the command buffer, so the unit still counts as alive for
                    // the rest of this job and only changes when the buffer is played back.
                    _bufferParallel.AddComponent<Dead>(state.BatchIndex, state.Entity, new Dead(_elapsedTime, true));

                    // The delayed-destroy timings are fixed constants here, not values read from
                    // the kamikaze skill data.
                    _bufferParallel.AddComponent<DelayedDestroy>(state.BatchIndex, state.Entity, new DelayedDestroy
                    {
                        timeLeft = 15,
                        timeDelayBeforeMove = 3f,
                        undergroundMoveVelocity = 3f
                    });

                    // Radius, damage and attenuation coefficient from the skill are packed into
                    // SpellEffect.overrideValues in x, y, z order.
                    KamikazeSkill kamikazeSkill = default;
                    _skillsUtility.GetSkillData(state.Entity, ref kamikazeSkill);

                    // The explosion is carried by a new entity placed at the unit's position,
                    // separate from the dying unit.
                    var spellEffectEntity = _bufferParallel.CreateEntity(state.BatchIndex);
                    _bufferParallel.AddComponent(state.BatchIndex, spellEffectEntity, new SpellEffect
                    {
                        SpellType       = SpellType.KamikazeSkill,
                        targetPosition  = state.Position,
                        overrideValues  = new float3(kamikazeSkill.radius, kamikazeSkill.damage, kamikazeSkill.attenuationCoefficient),
                        chainExplode    = false
                    });

                    // An effect id of zero or below skips both the visual prefab and its one-shot
                    // sound.
                    if (kamikazeSkill.effect > 0)
                    {
                        var effectEntity = _bufferParallel.Instantiate(state.BatchIndex, _prefabsMap[kamikazeSkill.effect]);
                        _bufferParallel.SetComponent(state.BatchIndex, effectEntity, new Translation { Value = state.Position });
                        _bufferParallel.AddComponent(state.BatchIndex, effectEntity, new ShaderStartTime { Value = _elapsedTime });

                        // This is the default sound; the switch replaces it only for the four
                        // listed unit types, and every other type keeps it.
                        var eventType = Audio.MapOneShotEventType.MapSoundKamikazeRipper;

                        switch (state.UnitData.type)
                        {
                            case UnitType.DyingRipperGuy:    eventType = Audio.MapOneShotEventType.MapSoundEnemyKamikazeRipperGuy;   break;
                            case UnitType.DyingSprinter:     eventType = Audio.MapOneShotEventType.MapSoundEnemyKamikazeSprinter;    break;
                            case UnitType.KamikazePsy:       eventType = Audio.MapOneShotEventType.MapSoundEnemyKamikazePsy;         break;
                            case UnitType.KamikazeGhostBird: eventType = Audio.MapOneShotEventType.MapSoundEnemyKamikazeGhostBird;   break;
                        }

                        _bufferParallel.AddComponent(state.BatchIndex, effectEntity, new OneShotEventTask { type = eventType });
                    }

                    // Pickables declared for destruction are scattered around the unit's ground
                    // position, one batch per entry.
                    if (state.HasPickableSpawnerOnDestroy)
                    {
                        // Only the xz components of the position are used, and the random 2D
                        // offset below is added onto that base.
                        var spawnerPosition = state.Position.xz.ToF3();
                        ref var pickableSpawn = ref state.PickableSpawnerOnDestroy.value.Value;

                        for (int i = 0; i < pickableSpawn.Length; i++)
                        {
                            var pickableData = pickableSpawn[i];

                            // The max(1, …) guarantees at least one spawn, so countOfSpawns 0 or
                            // negative still yields one pickable, while 3 yields three.
                            for (int j = 0; j < math.max(1, pickableData.countOfSpawns); j++)
                            {
                                // A non-positive spawnRadius falls back to the unit's own
                                // collision radius.
                                var randomPos2D = UtilityMethods.GetRandomInCircle(ref random,
                                    pickableData.spawnRadius > 0f
                                        ? pickableData.spawnRadius
                                        : state.UnitSizeData.radius);

                                var pickableSpawnTarget = _bufferParallel.Instantiate(state.BatchIndex,
                                    _prefabsMap[pickableData.prefab]);

                                _bufferParallel.SetComponent(state.BatchIndex, pickableSpawnTarget,
                                    new Translation {Value = spawnerPosition + randomPos2D.ToF3()});
                                // Each spawned pickable gets an independent random yaw in the
                                // 0–360 degree range.
                                _bufferParallel.SetComponent(state.BatchIndex, pickableSpawnTarget,
                                    new Rotation
                                        {Value = quaternion.Euler(0, math.radians(random.NextFloat(0, 360)), 0)});

                                _bufferParallel.AddComponent(state.BatchIndex, pickableSpawnTarget,
                                    new PickableResourceCustomValue
                                    {
                                        count                  = pickableData.count,
                                        isNonResourcePickable  = pickableData.isNonResourcePickable,
                                        type                   = pickableData.type,
                                    });
                            }
                        }
                    }

                    #region PickableSpawner for buildings.
                    {
                        // Returning true here still counts as a kamikaze, so SetFight skips the
                        // fight setup even when no drop data exists for this object id.
                        if (!_pickableSpawnDataMap.ContainsKey(state.ObjectId))
                            return true;
                        
                        var collisionRadius = state.UnitSizeData.radius;
                        // dropBound packs the min corner and then the max corner of a square
                        // around the unit. For example, a position xz of (10,20) with radius 2
                        // gives (8,18,12,22).
                        var lowerBound      = state.Position.xz - collisionRadius;
                        var requestData = new ManaDropRequest
                        {
                            objectId  = state.ObjectId,
                            dropBound = new float4(lowerBound, state.Position.xz + collisionRadius)
                        };

                        var spawnEntity = _bufferParallel.CreateEntity(state.BatchIndex);

                        _bufferParallel.AddComponent(state.BatchIndex, spawnEntity, requestData);
                    }
                    #endregion
                    // True tells SetFight the unit has died, so it does not enter InFight or stop.
                    return true;
                }

                private void SetFight(ref CurrentInfo state, ref Random random)
                {
                    bool isKamikaze = ProcessMeleeKamikazeSkill(ref state, ref random);

                    if (!isKamikaze)
                    {
                        _bufferParallel.AddComponent<InFight>(state.BatchIndex, state.Entity);
                        state.FightState.AddState(UnitFightStates.InFight);

                        // The cavalry flag is computed from the current speed before StopUnit
                        // runs, because StopUnit sets moveHeading.speed to 0. The charge activates
                        // when the speed is at least activationSpeed.
                        if (state.IsCavalry)
                            _bufferParallel.SetComponent(state.BatchIndex, state.Entity, new CavalrySkillData(_moveHeadingDataRW[state.Entity].speed >= state.CavalrySkill.activationSpeed));

                        // force=true stops the agent even when its status is already NoTarget.
                        StopUnit(ref state, true);

                        if (state.IsMelee)
                        {
                            // The lookup yields a struct copy, so the melee start is set on the
                            // copy and written back.
                            var attackCooldown = _attackCooldownDataRW[state.Entity];
                            attackCooldown.SetMeleeAttackStart();
                            _attackCooldownDataRW[state.Entity] = attackCooldown;
                        }
                    }
                }

                private void SetFightTarget(Entity closestTargetEntity, float distanceToTargetSquared, float2 targetPosition, ref CurrentInfo state, ref Random random)
                {
                    // A null target leaves the state and components untouched.
                    if (closestTargetEntity == Entity.Null)
                        return;

                    _bufferParallel.AddComponent(state.BatchIndex, state.Entity, new FightTarget(closestTargetEntity));
                    state.FightState.AddState(UnitFightStates.FightTarget);

                    // Under the ForceCastSelt force cast the CantUseForceAttack flag is kept;
                    // otherwise it is cleared with the others.
                    if (state.InForceCast(UnitSkillType.ForceCastSelt))
                        state.FightState.RemoveState(UnitFightStates.FightState | UnitFightStates.NoGoAttack);
                    else
                        state.FightState.RemoveState(UnitFightStates.FightState | UnitFightStates.CantUseForceAttack | UnitFightStates.NoGoAttack);

                    // During an attack the new target is recorded but the unit neither moves nor
                    // restarts the fight.
                    if (state.AttackInProgress)
                        return;

                    // Targets without size data use the plain maximum attack range.
                    var attackRangeSq = state.AttackRangeMaxSq;

                    if (_unitSizeBaseDataRO.HasComponent(closestTargetEntity))
                    {
                        var unitSize = _unitSizeBaseDataRO[closestTargetEntity];
                        // A 0.2 margin is added to the target's radius. An active cocoon in cast
                        // replaces that radius with the cocoon radius plus the same margin.
                        var defRadius = unitSize.value.Value.radius + 0.2f;
                        if (_skillsUtility.HasEnabledSkill(closestTargetEntity, UnitSkillType.Cocoon) &&
                            _cocoonSkillDataDataRO.HasComponent(closestTargetEntity) &&
                            _cocoonSkillDataDataRO[closestTargetEntity].IsInActiveState() && _inCastDataRO.HasComponent(closestTargetEntity))
                        {
                                CocoonSkill cocoonSkillData = default;
                                _skillsUtility.GetSkillData(closestTargetEntity, ref cocoonSkillData);
                                defRadius = cocoonSkillData.cocoonRadius + 0.2f;
                        }

                        // Example: AttackRangeMax 3 and target radius 0.8 give defRadius 1.0 and
                        // attackRangeSq 16, so a target at distanceSq 15 starts the fight and one
                        // at 17 triggers a path request.
                        attackRangeSq = math.pow(state.AttackRangeMax 
                                                 + defRadius, 2);
                    }

                    if (distanceToTargetSquared > attackRangeSq)
                    {
                        // A tower unit out of range neither paths nor fights; it just keeps the
                        // FightTarget.
                        if (state.IsOnTower == false)
                            RequestPath(ref state, targetPosition);
                    }
                    else
                    {
                        SetFight(ref state, ref random);
                    }
                }

                private void ResetUnitTargets(ref CurrentInfo state, ref Random random, bool withForceCastReset)
                {
                    // A pending target-update task is removed so the cleared state is not
                    // immediately overwritten by it.
                    if (state.NeedTargetUpdate)
                        _bufferParallel.RemoveComponent<UpdateUnitTargetTask>(state.BatchIndex, state.Entity);

                    if (withForceCastReset) state.FightState.RemoveState(UnitFightStates.CantUseForceAttack);
                    // All fight-progress flags are dropped; CantUseForceAttack is only cleared
                    // when withForceCastReset is set.
                    state.FightState.RemoveState(UnitFightStates.FightState
                        | UnitFightStates.InFight
                        | UnitFightStates.NavigationInProgress
                        | UnitFightStates.NoGoAttack
                        | UnitFightStates.FightTarget);

                    // Defending units return to their defend point. If ReturnToDefendPoint reports
                    // failure and no defend point exists, the current position becomes the new
                    // defend point before stopping.
                    if (state.IsOnTower == false && state.InDefend && !state.InAttackInMove && !state.InPatrol && !state.IsWaveEnemy)
                    {
                        if (!ReturnToDefendPoint(ref state, false, out bool hasDefendPoint))
                        {
                            if (!hasDefendPoint)
                            {
                                _bufferParallel.SetComponent(state.BatchIndex, state.Entity, new InDefend(state.Position.xz));
                            }
                            StopUnit(ref state, false);
                        }
                    }
                    else if (state.IsOnTower == false && state.InPatrol && _wayTrackPointsBufferRO.HasComponent(state.Entity) && state.HasWayTrackData)
                    {
                        // Patrol resumes toward the way point at the patrol's current index;
                        // nothing advances the index here.
                        var wayCommandIndex = state.InPatrolData.currentIndex;
                        RequestPath(ref state, _wayTrackPointsBufferRO[state.Entity][wayCommandIndex].point);
                    }
                    else if (state.IsOnTower == false && state.InAttackInMove && !(state.IsEnemy && !state.IsWaveEnemy))
                    {
                        RequestPath(ref state, state.InAttackInMoveData.targetPoint);
                    }
                    else
                    {
                        // Remaining units get their loitering anchor moved to where they stand,
                        // and then stop without forcing.
                        RefreshEnemyLoiteringAnchor(ref state, state.Position.xz, ref random);
                        StopUnit(ref state, false);
                    }

                    // Every reset branch, including the early stop ones, ends by resetting the
                    // search tick.
                    ResetSearchTick(ref state, ref random, false);
                }

                private void StopUnit(ref CurrentInfo state, bool force)
                {
                    // Stopping is UpdateAgentData with a zero target; force controls whether an
                    // agent already in NoTarget is stopped again.
                    UpdateAgentData(state.Entity, float2.zero, true, force);
                }

                private void RequestPath(ref CurrentInfo state, float2 targetPosition)
                {
                    // Any path request clears the SearchResolutionHalf flag first.
                    state.FightState.RemoveState(UnitFightStates.SearchResolutionHalf);
                    // forceRequestPath is left at its default of true, so RequestPath always
                    // issues a request even if one is already in progress.
                    UpdateAgentData(state.Entity, targetPosition, false);
                }

                private void UpdateAgentData(Entity unitEntity, float2 targetPosition, bool stopUnit, bool forceRequestPath = true)
                {
                    if (stopUnit)
                    {
                        // The stop is skipped only when the agent is already in NoTarget and the
                        // call is not forced.
                        if (_agentStatusDataRW[unitEntity].CurrentStatus != PathRequestStatus.NoTarget || forceRequestPath)
                        {
                            // The status and target are copied, changed by the navigation utility,
                            // and written back together so both stay consistent.
                            var agentStatus = _agentStatusDataRW[unitEntity];
                            var agentTarget = _agentTargetDataRW[unitEntity];
                            _navigationUtility.ForceStop(ref agentTarget, ref agentStatus);
                            _agentStatusDataRW[unitEntity] = agentStatus;
                            _agentTargetDataRW[unitEntity] = agentTarget;
                        }
                    }

                    if (!stopUnit)
                    {
                        // A new request is sent when none is in flight or when forced.
                        if (!_agentStatusDataRW[unitEntity].RequestInProgress || forceRequestPath)
                        {
                            var agentStatus = _agentStatusDataRW[unitEntity];
                            var agentTarget = _agentTargetDataRW[unitEntity];
                            _navigationUtility.Request(targetPosition, ref agentTarget, ref agentStatus);
                            _agentStatusDataRW[unitEntity] = agentStatus;
                            _agentTargetDataRW[unitEntity] = agentTarget;
                        }
                    }

                    // Any move clears the unit's move group so it no longer follows group
                    // movement. Only a stop also zeroes its speed.
                    if (_moveHeadingDataRW[unitEntity].moveGroupId != 0 || stopUnit)
                    {
                        var moveHeading = _moveHeadingDataRW[unitEntity];
                        moveHeading.moveGroupId = 0;

                        if (stopUnit)
                            moveHeading.speed = 0;

                        _moveHeadingDataRW[unitEntity] = moveHeading;
                    }
                }

                private void RefreshEnemyLoiteringAnchor(ref CurrentInfo state, float2 newAnchor, ref Random rnd)
                {
                    // Only enemies with loitering data are touched; all other units return
                    // immediately.
                    if (!state.IsEnemy || !state.HasLoiteringData)
                        return;

                    // The component is replaced whole. The cooldown is drawn with
                    // Unity.Mathematics Random.NextFloat in [x, y) of the enemy's
                    // loiteringDelayTimeRange.
                    var loiteringSetting = state.EnemyData.value.Value.loiteringDelayTimeRange;
                    _enemyLoiteringDataRW[state.Entity] = new EnemyLoiteringData
                    {
                        loiteringAnchor   = newAnchor,
                        loiteringCooldown = rnd.NextFloat(loiteringSetting.x, loiteringSetting.y),
                    };
                }

                // ============================ UtilityAI targeting ============================

                private void UngInitEntity(ref CurrentInfo state)
                {
                    // The scored-search state is cleared so UngRangedPrefers falls back to
                    // distance until a scored search selects a target.
                    state.UngUtilitySearch = false;
                    state.UngBestScore     = 0f;
                    state.UngSearchRange   = state.AttackSearchRangeMax;
                    // The attack rate is floored at 0.1 to avoid division by zero. For example,
                    // damage 20 at rate 0.5 gives 40, and a rate of 0 gives 200.
                    state.UngMyDps         = state.UnitData.damage / math.max(state.UnitData.attackRate, 0.1f);
                }

                // utility score of a candidate
                private float UngScore(ref CurrentInfo state, Entity candidate, float distance, float searchRange)
                {
                    // The score starts at 1, and each enabled factor is folded in through
                    // UtilityCurves.Apply with its own curve, weight and the shared compensation
                    // value.
                    var tune = _ungTune;
                    var compensation = tune.CompFactor;
                    var score = 1f;

                    // Distance is normalised by the search range, floored at 0.01. For example, 6
                    // units within a range of 12 gives an input of 0.5.
                    score = UtilityCurves.Apply(score, UtilityCurves.Proximity, distance / math.max(searchRange, 0.01f), tune.WProx, compensation, 0.05f);

                    // Candidates without health data default to hp 1 of 1, which gives the
                    // finish-off curve an input of 1.
                    var hp    = 1f;
                    var maxHp = 1f;
                    if (_healthDataRO.HasComponent(candidate))
                    {
                        hp = _healthDataRO[candidate].currentHealth;
                        if (_healthAffectUtility.HasBaseComponent(candidate))
                        {
                            maxHp = _healthAffectUtility.GetData(candidate).maxHealth;
                            // Max health is scaled by the candidate's multiplier only when the
                            // searching unit is not an enemy.
                            if (!state.IsEnemy)
                                maxHp *= _healthAffectUtility.GetDataHolder(candidate).GetMaxHealthMultiplier();
                        }
                        else
                            maxHp = math.max(hp, 1f);
                    }
                    var hpFrac = math.saturate(hp / math.max(maxHp, 0.001f));
                    score = UtilityCurves.Apply(score, UtilityCurves.FinishOff, hpFrac, tune.WFinish, compensation);

                    var candidateIsUnit = _unitBaseDataRO.HasComponent(candidate);
                    if (candidateIsUnit && tune.WThreat > 0f)
                    {
                        var candUnit = _unitAffectUtility.GetData(candidate);
                        // Threat input is the candidate's share of combined DPS. Equal DPS on both
                        // sides gives 0.5, and a candidate dealing three times our DPS gives 0.75.
                        var candDps  = candUnit.damage / math.max(candUnit.attackRate, 0.1f);
                        score = UtilityCurves.Apply(score, UtilityCurves.Threat, candDps / math.max(candDps + state.UngMyDps, 0.001f), tune.WThreat, compensation);
                    }

                    if (tune.WCounter > 0f && _ungHasArmorMatrix)
                    {
                        // A candidate without armor data is treated as armor type 0.
                        ArmorType armorType = _ungArmorDataRO.HasComponent(candidate) ? _ungArmorDataRO[candidate].type : 0;
                        var matrixIndex = UtilityMethods.GetArmorWeaponMatrixIndex(armorType, state.UnitData.weaponType);
                        // An index outside the matrix falls back to a multiplier of 1, which after
                        // the halving below feeds the curve 0.5.
                        var matrixValue = matrixIndex >= 0 && matrixIndex < _ungArmorMatrix.Length ? _ungArmorMatrix[matrixIndex] : 1f;
                        score = UtilityCurves.Apply(score, UtilityCurves.Counter, matrixValue * 0.5f, tune.WCounter, compensation);
                    }

                    if (tune.UseIncoming)
                    {
                        // All incoming-damage values stored for this candidate in the multimap are
                        // summed.
                        var incoming = 0f;
                        if (_ungIncoming.TryGetFirstValue(candidate, out var incomingDmg, out var incomingIter))
                            do { incoming += incomingDmg; } while (_ungIncoming.TryGetNextValue(out incomingDmg, ref incomingIter));
                        if (state.HasFightTarget && state.FightTarget.Target == candidate)
                            incoming = math.max(0f, incoming - state.UngMyDps); // exclude self's own damage already aimed at this target
                        // With no incoming damage, turnsToDie is 1000, which saturates the
                        // overkill input far above 1.
                        var turnsToDie = incoming > 0.001f ? hp / incoming : 1000f;
                        // The overkill input maps turnsToDie 0.4 to 0 and 2.0 to 1. For example,
                        // hp 100 under 50 incoming gives turnsToDie 2 and input 1.
                        score = UtilityCurves.Apply(score, UtilityCurves.Overkill, (turnsToDie - 0.4f) / 1.6f, tune.WOverkill, compensation);
                    }

                    if (candidateIsUnit && tune.WPriority > 0f)
                    {
                        var candPowerLevel = _unitBaseDataRO[candidate].value.Value.powerLevel;
                        // Power level is scaled by 25, so power 25 gives the priority curve an
                        // input of 1.
                        score = UtilityCurves.Apply(score, UtilityCurves.Priority, candPowerLevel / 25f, tune.WPriority, compensation);
                    }

                    if (state.HasFightTarget && state.FightTarget.Target == candidate)
                        score *= 1f + tune.Stickiness; // incumbent-target sticky bonus
                    return score;
                }

                // --- range preference: compares by utility score when the last search was scored, by distance otherwise ---
                private bool UngRangedPrefers(ref CurrentInfo state, Entity found, float foundDistanceSq, Entity current, float currentDistanceSq, bool currentIsBuilding)
                {
                    // The distance comparison is used whenever no scored search is armed, the
                    // current target is a building, nothing was found, or the current target lacks
                    // size data.
                    if (!state.UngUtilitySearch || currentIsBuilding || found == Entity.Null || !_unitSizeBaseDataRO.HasComponent(current))
                        return foundDistanceSq < currentDistanceSq;
                    // The found entity's stored score is compared with a fresh score of the
                    // current target, computed with the stored range so both use the same
                    // proximity scale.
                    var currentScore = UngScore(ref state, current, math.sqrt(currentDistanceSq), state.UngSearchRange);
                    return state.UngBestScore > currentScore;
                }

                private bool UngTryKite(ref CurrentInfo state, ref Random random, Entity target, float2 targetRawPosition, bool targetIsBuilding)
                {
                    // Kiting only applies to free-moving ranged units with a valid area id;
                    // buildings, towers, holds, patrols, forced orders and non-ignored defend all
                    // refuse.
                    if (targetIsBuilding || !state.IsRange || state.IsMelee || state.IsOnTower || state.InHold || state.InPatrol || state.InForceAttack || state.HasInForceCast || state.InAttackInMove || (state.InDefend && !state.DefendIgnore) || state.AreaId <= 0)
                        return false;
                    // Each side has its own tuning switch, and the target must have size data for
                    // the preferred distance below.
                    if (!(state.IsEnemy ? _ungTune.KiteEnemies : _ungTune.KitePlayer) || !_unitSizeBaseDataRO.HasComponent(target))
                        return false;

                    // Returning true without moving makes the caller treat the kite as handled
                    // while a request is pending.
                    var agentStatus = _agentStatusDataRW[state.Entity];
                    if (!state.SearchTick && agentStatus.CurrentStatus != PathRequestStatus.NoTarget && agentStatus.CurrentStatus != PathRequestStatus.TargetFound)
                        return true; // an existing path request is in flight — don't flap

                    var position  = state.Position.xz;
                    var direction = position - targetRawPosition;
                    // At an exact center overlap (targetRawPosition == position), the vector above is zero-length and
                    // math.normalize would yield NaN (not ±0), which propagates into the kite destination below.
                    // Fall back to moving away along the unit's own facing, then to a stable arbitrary unit axis.
                    if (math.lengthsq(direction) > 1e-6f)
                        direction = math.normalize(direction);
                    else if (math.lengthsq(state.Forward) > 1e-6f)
                        direction = -state.Forward;
                    else
                        direction = new float2(0, 1);
                    var attackRangeMin = state.AttackRangeMin;
                    // Preferred spacing is the minimum attack range plus both radii plus the
                    // tuning margin.
                    var preferredDistance = attackRangeMin + _unitSizeBaseDataRO[target].value.Value.radius + state.UnitSizeData.radius + _ungTune.KiteMargin;
                    // The step is at least 1 unit. For example, a preferred distance of 7 at a
                    // current distance of 4 gives a step of 3, and at 6.8 the step is still 1.
                    var step = math.max(1f, preferredDistance - math.distance(position, targetRawPosition));

                    // The cone is tried straight away first, then at ±35 and ±70 degrees; the
                    // first valid destination wins, and if none is valid the unit does not kite.
                    if (!UngKiteCandidate(ref state, position, direction, step, 0f, out var destination) &&
                        !UngKiteCandidate(ref state, position, direction, step, 35f, out destination) &&
                        !UngKiteCandidate(ref state, position, direction, step, -35f, out destination) &&
                        !UngKiteCandidate(ref state, position, direction, step, 70f, out destination) &&
                        !UngKiteCandidate(ref state, position, direction, step, -70f, out destination))
                        return false;

                    RequestPath(ref state, destination);
                    // The search tick is reset so the new path is not overridden in the same pass;
                    // the stats counter is incremented atomically because batches run in parallel.
                    ResetSearchTick(ref state, ref random, false);
                    Interlocked.Increment(ref UngodlyStats.AiKites);
                    return true;
                }

                // In-area reposition cone: a candidate must stay in the unit's area and be reachable over free grid cells.
                private bool UngKiteCandidate(ref CurrentInfo state, float2 position, float2 direction, float step, float degrees, out float2 destination)
                {
                    var radians = math.radians(degrees);
                    var cos = math.cos(radians);
                    var sin = math.sin(radians);
                    // A standard 2D rotation turns the direction counter-clockwise for positive
                    // degrees; the rotated vector stays unit length, so the destination lies
                    // exactly step units away.
                    var rotated = new float2(direction.x * cos - direction.y * sin, direction.x * sin + direction.y * cos);
                    destination = position + rotated * step;
                    // The destination must be in the unit's own area, and the grid line to it must
                    // be free.
                    return _globalMap.GetAreaIdByPosition(destination) == state.AreaId &&
                           _globalMap.GridTraversalFree(position, destination, true);
                }

                /// <summary>
                /// In scored mode every candidate in the search rings is scored and the highest is
                /// returned, still subject to the same region, priority, range and line-of-sight
                /// filters.
                /// </summary>
                private bool ProcessClosestUnitSearchTarget(ref CurrentInfo state, ref Random random, bool isSwitchFromTarget, bool isPrioritySearch,
                    float searchRangeMax, float searchRangeMin, ref int currentPowerForSearch, out Entity foundUnit, out float2 foundUnitPosition, out float foundUnitDistanceSq,
                    SpatialSearchMap map, bool returnFirstAvailable)
                {
                    // Priority searches and first-available searches always use the nearest-first
                    // path, as does the whole search when utility tuning is off.
                    if (!_ungTune.Utility || isPrioritySearch || returnFirstAvailable)
                        return VanillaProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, isPrioritySearch, searchRangeMax, searchRangeMin, ref currentPowerForSearch, out foundUnit, out foundUnitPosition, out foundUnitDistanceSq, map, returnFirstAvailable);

                    // --- UtilityAI branch: score every candidate in the search rect instead of taking the nearest ---
                    foundUnit = Entity.Null;
                    foundUnitPosition = float2.zero;
                    foundUnitDistanceSq = float.MaxValue;
                    // With no entries in the spatial map, the outputs keep their defaults of null,
                    // zero and MaxValue.
                    if (map.CurrentDetailCount == 0)
                        return false;

                    // best starts at -1, so the first candidate scoring above -1 is taken.
                    var best = -1f;
                    var bestSize = float.MaxValue;   // radius of the best candidate, used by the melee wave rect check
                    // ringIndex starts at -1 and only counts ring changes after a first target is
                    // found.
                    var ringIndex = -1;
                    var considered = 0;
                    var waveMelee = state.IsWaveEnemy && state.IsMelee;

                    map.BeginIterateParallel(state.Position.xz, searchRangeMax, searchRangeMin, _nativeThreadIndex);
                    var skipEntity = false;
                    var iterationToNextRing = false;
                    while (map.IterateParallel(ref skipEntity, ref iterationToNextRing, _nativeThreadIndex))
                    {
                        // Both limits apply only after something is found. With ExtraRings 1, the
                        // scan continues through one more ring after the ring where the first
                        // target appeared and stops at the next ring change. MaxCandidates caps
                        // the number of scored candidates.
                        if (foundUnit != Entity.Null)
                        {
                            if (iterationToNextRing)
                            {
                                ringIndex++;
                                if (ringIndex >= _ungTune.ExtraRings)
                                    break;
                            }
                            if (considered >= _ungTune.MaxCandidates)
                                break;
                        }

                        var entity = map.GetCurrentEntityParallel(_nativeThreadIndex);
                        if (skipEntity || entity == Entity.Null || !_unitSizeBaseDataRO.HasComponent(entity) || _unitOnTowerDataRO.HasComponent(entity))
                            continue;

                        var entityPosition = _translationDataRO[entity].Value;
                        var regionId = _globalMap.GetRegionIdByPosition(entityPosition.xz);
                        // area gates kept identical to vanilla: a dead-region target is never scored in
                        if (!state.IsOnTower && (regionId < 0 || (state.IsMelee && _globalMap.GetAreaIdByRegion(regionId) != state.AreaId)))
                            continue;

                        // The filter works on a copy of the power threshold, which is committed to
                        // currentPowerForSearch only when this candidate becomes the best.
                        var powerThreshold = currentPowerForSearch;
                        CheckUnitPriorityFilters(false, entity, ref powerThreshold, out skipEntity);
                        if (skipEntity)
                            continue;

                        var distance = math.distance(state.Position.xz, entityPosition.xz);
                        var distanceSq = distance * distance;
                        var entitySizeData = _unitSizeBaseDataRO[entity];
                        var defRadius = entitySizeData.value.Value.radius + 0.2f;
                        if (_skillsUtility.HasEnabledSkill(entity, UnitSkillType.Cocoon) &&
                            _cocoonSkillDataDataRO.HasComponent(entity) &&
                            _cocoonSkillDataDataRO[entity].IsInActiveState() && _inCastDataRO.HasComponent(entity))
                        {
                            CocoonSkill cocoonSkillData = default;
                            _skillsUtility.GetSkillData(entity, ref cocoonSkillData);
                            defRadius = cocoonSkillData.cocoonRadius + 0.2f;
                        }
                        // scored-area filter: never score an out-of-range candidate
                        if (distanceSq > math.pow(searchRangeMax + defRadius, 2) || distanceSq < math.pow(searchRangeMin + defRadius, 2))
                            continue;
                        // switch-time line-of-fire re-check for non-wave melee units
                        if (isSwitchFromTarget && state.IsMelee && !state.IsWaveEnemy && !_globalMap.GridTraversalFree(state.Position.xz, entityPosition.xz, true))
                            continue;

                        considered++;
                        var candidateScore = UngScore(ref state, entity, distance, searchRangeMax);
                        // The score is checked before the more costly line-of-sight test, and ties
                        // keep the earlier candidate.
                        if (candidateScore <= best)
                            continue;
                        if (!LineOfSightToTargetClear(ref state, entity, entityPosition))
                            continue;

                        best = candidateScore;
                        foundUnit = entity;
                        foundUnitPosition = entityPosition.xz;
                        foundUnitDistanceSq = distanceSq;
                        currentPowerForSearch = powerThreshold;
                        if (waveMelee)
                            bestSize = defRadius;
                    }

                    // --- melee wave path: Utility must not pull a melee wave unit after a target outside the defend-point search rect ---
                    if (foundUnit != Entity.Null && waveMelee && _meleeUnitDataRO.HasComponent(foundUnit))
                    {
                        // The target is moved into the unit's local frame, where the rect spans
                        // ±half the configured width and runs forward to the shorter of the search
                        // range and the configured depth.
                        var foundPosInRect = math.mul(state.WorldToLocal, new float4(foundUnitPosition.ToF3(), 1)).xz;
                        var waveSearchRect = new float2(_waveMeleeEnemySearchRect.x * 0.5f, math.min(searchRangeMax, _waveMeleeEnemySearchRect.y));
                        // A melee target is dropped only when its circle misses the rect and it is
                        // also beyond attack range plus its radius plus the override radius.
                        if (!UtilityMethods.CircleIntersectRect(new float4(-waveSearchRect.x, 0, waveSearchRect.x, waveSearchRect.y), foundPosInRect, bestSize) &&
                            foundUnitDistanceSq > math.pow(state.AttackRangeMax + bestSize + _waveMeleeEnemySearchRadiusOverride, 2))
                            foundUnit = Entity.Null;
                    }

                    if (foundUnit != Entity.Null)
                    {
                        state.UngUtilitySearch = true;   // armed only when a scored fight ends up selected, so a later plain vanilla search can't reuse stale scoring inputs
                        state.UngBestScore     = best;
                        state.UngSearchRange   = searchRangeMax;
                        // The counter increments only for successful scored searches; the method
                        // returns true exactly when a target survived all checks.
                        System.Threading.Interlocked.Increment(ref UngodlyStats.AiScored);
                    }
                    return foundUnit != Entity.Null;
                }
            }
    }
}
