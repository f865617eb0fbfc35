/*
 * Target-search and casting helpers for the SearchJob batch job. They cover line of sight to a
 * target, power-priority filtering, heal and corpse searches, the searches that gate summon,
 * meteor and cocoon casts, target invalidation, range and path checks, and starting a cast. Every
 * helper reads and updates one CurrentInfo passed by ref. The map iterators keep a cursor per
 * _nativeThreadIndex, so each one must be started with its Begin call before it is advanced.
 * Structural changes are recorded on _bufferParallel under state.BatchIndex. SetCastTarget either
 * requests a path or calls SetCast, and SetCast finishes by stopping the unit.
 */
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Systems;
using Systems.GameStateSystems;
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;

namespace UngodlyDNO
{
    public partial class UngodlyAttackSearchSystem : SystemBaseSimulation
    {
        internal partial struct SearchJob : IJobEntityBatch
        {
            /// <summary>
            /// Runs two independent tests, and either one can reject the target. The grid test
            /// applies only to ranged units aiming at non-buildings. The obstacle-ray test applies
            /// only when state.IgnoreTargetsBehindObstacles is set. Returns true when no test
            /// rejects.
            /// </summary>
            private bool LineOfSightToTargetClear(ref CurrentInfo state, Entity targetEntity, float3 targetPosition)
            {
                // Passed by ref to IntersectFrustum for every obstacle tested. It is never read
                // afterwards in this method.
                var heightPoint = new float3(0, 0, 0);
                if (!state.IsMelee && !_buildingBaseDataRO.HasComponent(targetEntity))
                {
                    float2 from = targetPosition.xz;
                    // Horizontal vector from the unit to the target. The grid test runs only when
                    // this is longer than one map cell.
                    var delta = from - state.Position.xz;
                    if (math.lengthsq(delta) > _globalMap.CellSize * _globalMap.CellSize)
                    {
                        // Scales the unit vector to one cell length. For example, cell size 2,
                        // target at (10,0) and unit at (0,0) give delta (10,0) and direction
                        // (2,0), so the traversal below runs from (10,0) back to (6,0), the last
                        // two cells before the target.
                        var direction = math.normalizesafe(delta, default) * _globalMap.CellSize;

                        // A false result from the flag traversal over those two cells, checked
                        // against HasUnitsOrObstacle, rejects the target at once. The obstacle-ray
                        // test is then skipped.
                        if (!_globalMap.GridTraversalCellFlag(targetPosition.xz, targetPosition.xz - direction * 2, EnumsStorage.GlobalMapCellFlags.HasUnitsOrObstacle, 0))
                        {
                            return false;
                        }
                    }
                }

                // Units that do not ignore targets behind obstacles accept the target here, once
                // the grid test has passed or been skipped.
                if (!state.IgnoreTargetsBehindObstacles)
                {
                    return true;
                }

                var projectileData = _projectileAffectUtility.GetData(state.Entity);
                // The ray starts at the unit raised by shootPointOffset.x and ends 3 units above
                // the target. Obstacles are therefore tested against a sloped 3D segment, not a
                // flat line.
                float3 worldOffset = state.Position;
                worldOffset.y += projectileData.shootPointOffset.x;
                var targetPos = targetPosition + new float3(0, 3, 0);

                // Starts a per-thread line traversal between the two horizontal points. It must
                // come before TraversLineParallel, which advances the same thread-indexed cursor.
                _projectileObstaclesMap.BeginTraversLineParallel(worldOffset.xz, targetPos.xz, _nativeThreadIndex);

                bool isNext = false;
                while (_projectileObstaclesMap.TraversLineParallel(ref isNext, _nativeThreadIndex))
                {
                    var currentObstacle = _projectileObstaclesMap.GetCurrentEntityTraversParallel(_nativeThreadIndex);
                    // The current entity is fetched before this test, but when isNext is set it is
                    // discarded and the loop advances.
                    if (isNext)
                    {
                        continue;
                    }
                    if (currentObstacle == Entity.Null)
                    {
                        continue;
                    }
                    // Obstacles missing any of the three components read below are passed over, so
                    // the indexers on the next lines only run on entities that have them.
                    if (!_projectileObstacleBaseDataRO.HasComponent(currentObstacle))
                    {
                        continue;
                    }
                    if (!_parentDataRO.HasComponent(currentObstacle))
                    {
                        continue;
                    }
                    if (!_localToWorldDataRO.HasComponent(currentObstacle))
                    {
                        continue;
                    }
                    var obstacleBase = _projectileObstacleBaseDataRO[currentObstacle];
                    var currentObstacleLocalToWorld = _localToWorldDataRO[currentObstacle];
                    var currentObstacleParent = _parentDataRO[currentObstacle].Value;
                    // Disabled obstacles never block.
                    if (!obstacleBase.enabled)
                    {
                        continue;
                    }
                    // An obstacle parented to the tower the unit stands on does not block its own
                    // shots. An obstacle parented to the target entity is also ignored, so a
                    // target's own attached obstacle cannot hide it.
                    if (state.IsOnTower && currentObstacleParent == state.TowerEntity)
                    {
                        continue;
                    }
                    if (currentObstacleParent == targetEntity)
                    {
                        continue;
                    }
                    // The first obstacle whose shape the segment intersects blocks the target. The
                    // second output of the test is discarded.
                    var intersectResult = UtilityMethods.IntersectFrustum(obstacleBase, currentObstacleLocalToWorld, worldOffset, targetPos, ref heightPoint, out float3 _);
                    if (intersectResult)
                    {
                        return false;
                    }
                }

                // The traversal ended with no intersecting obstacle, so line of sight is clear.
                return true;
            }

            /// <summary>
            /// Returns true only when the candidate should become the new priority target, and it
            /// then raises currentTargetPower to the candidate's power. skip is set only when a
            /// positive current power is not beaten. For example, current 3 and candidate 3 gives
            /// skip, while candidate 5 gives true and current 5. With current 0, any candidate unit
            /// returns true. Non-priority searches and non-units return false with skip left false.
            /// </summary>
            bool CheckUnitPriorityFilters(bool isPrioritySearch, Entity possibleNewTargetEntity, ref int currentTargetPower, out bool skip)
            {
                skip = false;

                if (!isPrioritySearch)
                {
                    return false;
                }

                if (!_unitBaseDataRO.HasComponent(possibleNewTargetEntity))
                {
                    return false;
                }

                int possibleNewTargetPower = _unitBaseDataRO[possibleNewTargetEntity].value.Value.powerLevel;
                // The currentTargetPower > 0 guard means no power has been recorded yet. In that
                // case even an equal or lower candidate is accepted.
                if (possibleNewTargetPower <= currentTargetPower && currentTargetPower > 0)
                {
                    skip = true;
                    return false;
                }

                currentTargetPower = possibleNewTargetPower;
                return true;
            }

            /// <summary>
            /// Iterates friendly units inside the heal cast ring and keeps the most wounded
            /// candidate in padded range. A nearer-or-equal candidate can also replace the kept
            /// one. If no friendly qualifies, the caster itself is chosen when it is wounded.
            /// Returns whether any target was set in the out parameters.
            /// </summary>
            bool VanillaSearchClosestUnitForHeal(ref CurrentInfo state, out Entity foundTarget, out float2 foundTargetPosition, out float foundTargetDistanceSq)
            {
                foundTarget = Entity.Null;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // Tracks the lowest health fraction seen among candidates that passed the health
                // checks. It is updated before the range test, so it can be lowered by a candidate
                // that is later rejected for range.
                float healthPercentage = float.MaxValue;
                float foundHealthPercentage = float.MaxValue;
                float skillCastMinRange = state.CastRangeMin(EnumsStorage.UnitSkillType.Heal);
                float skillCastMaxRange = state.CastRangeMax(EnumsStorage.UnitSkillType.Heal);
                // The search area is centred on the unit and bounded by the heal skill's max and
                // min cast ranges. The per-thread iterator must be begun before IterateParallel is
                // called.
                state.MapFriendly.BeginIterateParallel(
                    state.Position.xz,
                    skillCastMaxRange,
                    skillCastMinRange,
                    _nativeThreadIndex);
                bool isNext = false;
                bool finishedTraverse = false;
                while (
                    state.MapFriendly.IterateParallel(
                        ref isNext,
                        ref finishedTraverse,
                        _nativeThreadIndex))
                {
                    // Once the map reports the traversal finished and a target is already held,
                    // the loop stops. Without a target, it keeps going while IterateParallel
                    // returns true.
                    if (finishedTraverse && foundTarget != Entity.Null)
                    {
                        break;
                    }

                    var unit = state.MapFriendly.GetCurrentEntityParallel(_nativeThreadIndex);
                    if (isNext)
                    {
                        continue;
                    }
                    if (unit == Entity.Null)
                    {
                        continue;
                    }
                    // Skips the caster, which is only considered through the self-heal fallback
                    // after the loop.
                    if (state.Entity == unit)
                    {
                        continue;
                    }

                    if (!_unitSizeBaseDataRO.HasComponent(unit))
                    {
                        continue;
                    }
                    // Units on towers are never chosen as heal targets by this search.
                    if (_unitOnTowerDataRO.HasComponent(unit))
                    {
                        continue;
                    }
                    if (!_healthDataRO.HasComponent(unit))
                    {
                        continue;
                    }

                    // Reads Translation without a HasComponent check, so every entity reaching
                    // this point is expected to carry one.
                    var possibleTargetPosition = _translationDataRO[unit].Value.xz;

                    var regionCenterIndex = _globalMap.GetRegionIdByPosition(possibleTargetPosition);
                    // A negative region id means the position lies in no region. Melee healers
                    // also need the target's area to equal their own AreaId. Units on towers skip
                    // this whole test.
                    bool isCorrectRegion = regionCenterIndex >= 0 && (!state.IsMelee || _globalMap.GetAreaIdByRegion(regionCenterIndex) == state.AreaId);
                    if (!state.IsOnTower && !isCorrectRegion)
                    {
                        continue;
                    }

                    float possibleTargetCurrentHealth = _healthDataRO[unit].currentHealth;
                    float possibleTargetMaxHealth = _healthAffectUtility.GetData(unit).maxHealth;
                    // For enemy units, max health is scaled by the holder's multiplier. The same
                    // scaling is applied in the self fallback and in TargetInvalid, so all three
                    // agree on what counts as wounded.
                    if (state.IsEnemy)
                    {
                        possibleTargetMaxHealth *= _healthAffectUtility.GetDataHolder(unit).GetMaxHealthMultiplier();
                    }

                    // Only units that are alive and below max health can be healed.
                    if (possibleTargetCurrentHealth >= possibleTargetMaxHealth || possibleTargetCurrentHealth <= 0)
                    {
                        continue;
                    }

                    // For example, 40 current health out of 80 max gives 0.5. A unit at 0.6 after
                    // that is skipped by the next test.
                    float possibleTargetHealthPercentage = possibleTargetCurrentHealth / possibleTargetMaxHealth;
                    if (possibleTargetHealthPercentage > healthPercentage)
                    {
                        continue;
                    }

                    healthPercentage = possibleTargetHealthPercentage;

                    var distanceSq = math.distancesq(state.Position.xz, possibleTargetPosition);

                    float unitRadius = 0;
                    var unitSizeBaseComponent = _unitSizeBaseDataRO[unit];
                    // Adds 0.2 to the body radius so range is measured to just past the unit's
                    // edge.
                    unitRadius = unitSizeBaseComponent.value.Value.radius + 0.2f;

                    // A unit holding an active cocoon while in cast is measured by the cocoon
                    // radius plus 0.2 instead of its body radius.
                    if (_skillsUtility.HasEnabledSkill(unit, EnumsStorage.UnitSkillType.Cocoon) &&
                        _cocoonSkillDataDataRO.HasComponent(unit) &&
                        _cocoonSkillDataDataRO[unit].IsInActiveState() &&
                        _inCastDataRO.HasComponent(unit))
                    {
                        _skillsUtility.GetSkillData(unit, out Components.Skills.CocoonSkill cocoonSkill);
                        unitRadius = cocoonSkill.cocoonRadius + 0.2f;
                    }

                    // Both range bounds are padded by the target radius plus 0.2. For example, max
                    // range 10 and radius 0.5 give 10.7 squared, which is 114.49, so a target's
                    // edge can be in range while its centre is not. Among passing candidates, a
                    // more wounded one, or an equally wounded nearer or equal one, replaces the
                    // current one.
                    if (distanceSq <= math.pow(skillCastMaxRange + unitRadius, 2) &&
                        (possibleTargetHealthPercentage < foundHealthPercentage || distanceSq <= foundTargetDistanceSq) &&
                        distanceSq >= math.pow(skillCastMinRange + unitRadius, 2))
                    {
                        foundHealthPercentage = possibleTargetHealthPercentage;
                        foundTarget = unit;
                        foundTargetPosition = possibleTargetPosition;
                        foundTargetDistanceSq = distanceSq;
                    }
                }

                // Fallback when no other unit qualified: the caster heals itself if it is alive
                // and wounded, using distance 0 and its own position.
                if (foundTarget == Entity.Null)
                {
                    // Indexes the caster's Health without a check, so the caster is expected to
                    // have that component.
                    float currentHealth = _healthDataRO[state.Entity].currentHealth;
                    float maxHealth = _healthAffectUtility.GetData(state.Entity).maxHealth;
                    if (state.IsEnemy)
                    {
                        maxHealth *= _healthAffectUtility.GetDataHolder(state.Entity).GetMaxHealthMultiplier();
                    }
                    if (currentHealth < maxHealth && currentHealth > 0)
                    {
                        foundTarget = state.Entity;
                        foundTargetPosition = state.Position.xz;
                        foundTargetDistanceSq = 0;
                    }
                }

                return foundTarget != Entity.Null;
            }

            /// <summary>
            /// Runs both the building search and the unit search for the Summon skill. A building
            /// result takes precedence over a unit result. The found position and distance are
            /// kept, but the entity is then replaced by the caster.
            /// </summary>
            bool SearchStateForSummon(ref CurrentInfo state, ref Unity.Mathematics.Random random, out Entity foundTarget, out float2 foundTargetPosition, out float foundTargetDistanceSq)
            {
                foundTarget = Entity.Null;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // Both searches always run, because neither call is short-circuited.
                var isFoundBuilding = SearchClosestBuildingTarget(ref state, out Entity closestBuildingTargetEntity, out float2 closestBuildingTargetPosition, out float closestBuildingTargetDistanceSq, true, EnumsStorage.UnitSkillType.Summon);
                var isFoundUnit = SearchClosestUnitTarget(ref state, ref random, false, out Entity closestUnitTargetEntity, out float2 closestUnitTargetPosition, out float closestUnitTargetDistanceSq, true, EnumsStorage.UnitSkillType.Summon);

                if (isFoundBuilding)
                {
                    foundTarget = closestBuildingTargetEntity;
                    foundTargetPosition = closestBuildingTargetPosition;
                    foundTargetDistanceSq = closestBuildingTargetDistanceSq;
                }
                else if (isFoundUnit)
                {
                    foundTarget = closestUnitTargetEntity;
                    foundTargetPosition = closestUnitTargetPosition;
                    foundTargetDistanceSq = closestUnitTargetDistanceSq;
                }

                if (foundTarget != Entity.Null)
                {
                    // Summons target the caster entity. The out position still holds the building
                    // or unit that was found, and SetCast passes that position into the summon
                    // data.
                    foundTarget = state.Entity;
                }

                return foundTarget != Entity.Null;
            }
            /// <summary>
            /// Same pattern as the summon search, but for the Meteor skill. Here the found building
            /// or unit stays as the target entity. A building is preferred whenever both searches
            /// succeed.
            /// </summary>
            bool SearchStateForMeteorCast(ref CurrentInfo state, ref Unity.Mathematics.Random random, out Entity foundTarget, out float2 foundTargetPosition, out float foundTargetDistanceSq)
            {
                foundTarget = Entity.Null;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                var isFoundBuilding = SearchClosestBuildingTarget(ref state, out Entity closestBuildingTargetEntity, out float2 closestBuildingTargetPosition, out float closestBuildingTargetDistanceSq, true, EnumsStorage.UnitSkillType.Meteor);
                var isFoundUnit = SearchClosestUnitTarget(ref state, ref random, false, out Entity closestUnitTargetEntity, out float2 closestUnitTargetPosition, out float closestUnitTargetDistanceSq, true, EnumsStorage.UnitSkillType.Meteor);

                if (isFoundBuilding)
                {
                    foundTarget = closestBuildingTargetEntity;
                    foundTargetPosition = closestBuildingTargetPosition;
                    foundTargetDistanceSq = closestBuildingTargetDistanceSq;
                }
                else if (isFoundUnit)
                {
                    foundTarget = closestUnitTargetEntity;
                    foundTargetPosition = closestUnitTargetPosition;
                    foundTargetDistanceSq = closestUnitTargetDistanceSq;
                }

                return foundTarget != Entity.Null;
            }
            /// <summary>
            /// The caster is always the cocoon target. Success only needs either search to find
            /// something for the Cocoon skill, and their outputs are discarded. Position stays zero
            /// and distance float.MaxValue whatever the result.
            /// </summary>
            bool SearchForCocoonCast(ref CurrentInfo state, ref Unity.Mathematics.Random random, out Entity foundTarget, out float2 foundTargetPosition, out float foundTargetDistanceSq)
            {
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // The unit search runs only when the building search fails, because the condition
                // short-circuits.
                return SearchClosestBuildingTarget(ref state, out Entity _, out float2 _, out float _, true, EnumsStorage.UnitSkillType.Cocoon)
                       || SearchClosestUnitTarget(ref state, ref random, false, out Entity _, out float2 _, out float _, true, EnumsStorage.UnitSkillType.Cocoon);
            }

            /// <summary>
            /// Returns on the first corpse in the enemy-resurrection ring whose centre lies within
            /// max range. The target entity stays the caster, and only the corpse position and its
            /// squared distance are reported.
            /// </summary>
            bool VanillaSearchCorpseForEnemyResurrect(ref CurrentInfo state, out Entity foundTarget, out float2 foundTargetPosition, out float foundTargetDistanceSq)
            {
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // An empty corpse map returns false without starting an iteration.
                if (_corpsesMap.CurrentDetailCount == 0)
                {
                    return false;
                }

                float skillCastMinRange = state.CastRangeMin(EnumsStorage.UnitSkillType.EnemyResurrection);
                float skillCastMaxRange = state.CastRangeMax(EnumsStorage.UnitSkillType.EnemyResurrection);
                // For example, a max range of 6 gives 36. A corpse at squared distance 40 is
                // skipped.
                float sqSearchMaxRange = math.pow(skillCastMaxRange, 2);
                _corpsesMap.BeginIterateParallel(state.Position.xz, skillCastMaxRange, skillCastMinRange, _nativeThreadIndex);
                bool canExit = false;
                bool isNext = false;
                while (_corpsesMap.IterateParallel(ref isNext, ref canExit, _nativeThreadIndex))
                {
                    var unit = _corpsesMap.GetCurrentEntityParallel(_nativeThreadIndex);
                    if (isNext)
                    {
                        continue;
                    }
                    if (unit == Entity.Null)
                    {
                        continue;
                    }
                    if (!_translationDataRO.HasComponent(unit))
                    {
                        continue;
                    }

                    var candidateTargetPosition = _translationDataRO[unit].Value.xz;
                    // Only the max bound is rechecked here. The min bound is used only by
                    // BeginIterateParallel.
                    if (math.distancesq(candidateTargetPosition, state.Position.xz) > sqSearchMaxRange)
                    {
                        continue;
                    }

                    foundTargetPosition = _translationDataRO[unit].Value.xz;
                    foundTargetDistanceSq = math.distancesq(foundTargetPosition, state.Position.xz);
                    return true;
                }

                return false;

            }
            /// <summary>
            /// Same first-match corpse search as the enemy version, but over _enemyCorpsesMap for
            /// the ally-resurrection skill. It also needs free population room and rejects corpses
            /// standing on unreachable cells.
            /// </summary>
            bool VanillaSearchCorpseForPlayerResurrect(ref CurrentInfo state, out Entity foundTarget, out float2 foundTargetPosition, out float foundTargetDistanceSq)
            {
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // Population room is max minus current. For example, max 20 and current 20 leave
                // 0, so the search returns false before iterating.
                if (_enemyCorpsesMap.CurrentDetailCount == 0 || _populationMaxValue - _populationValue <= 0)
                {
                    return false;
                }

                float skillCastMinRange = state.CastRangeMin(EnumsStorage.UnitSkillType.AllyResurrection);
                float skillCastMaxRange = state.CastRangeMax(EnumsStorage.UnitSkillType.AllyResurrection);
                float sqSearchMaxRange = math.pow(skillCastMaxRange, 2);
                _enemyCorpsesMap.BeginIterateParallel(state.Position.xz, skillCastMaxRange, skillCastMinRange, _nativeThreadIndex);
                bool canExit = false;
                bool isNext = false;
                while (_enemyCorpsesMap.IterateParallel(ref isNext, ref canExit, _nativeThreadIndex))
                {
                    var unit = _enemyCorpsesMap.GetCurrentEntityParallel(_nativeThreadIndex);
                    if (isNext)
                    {
                        continue;
                    }
                    if (unit == Entity.Null)
                    {
                        continue;
                    }
                    if (!_translationDataRO.HasComponent(unit))
                    {
                        continue;
                    }

                    var candidateTargetPosition = _translationDataRO[unit].Value.xz;
                    // Skips corpses on a map cell with every Unreachable bit set.
                    if (UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(candidateTargetPosition), EnumsStorage.GlobalMapCellFlags.Unreachable))
                    {
                        continue;
                    }
                    if (math.distancesq(candidateTargetPosition, state.Position.xz) > sqSearchMaxRange)
                    {
                        continue;
                    }

                    foundTargetPosition = _translationDataRO[unit].Value.xz;
                    foundTargetDistanceSq = math.distancesq(foundTargetPosition, state.Position.xz);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns true when the current target must be dropped. It checks, in order, a missing
            /// Translation, skill-specific rules, then general rules. Except for a target flagged
            /// as detonating in flight, a true result also resets the unit's targets inside a
            /// fight-state switch. An unsupported skill type throws.
            /// </summary>
            bool TargetInvalid(Entity targetEntity, ref CurrentInfo state, ref Unity.Mathematics.Random random, bool withForceCastReset, EnumsStorage.UnitSkillType skillType, bool withEmptyGateCheck = false)
            {
                // A target without Translation is invalid before any other test.
                var targetInvalid = !_translationDataRO.HasComponent(targetEntity);

                bool ignoreBuildingFilter = false;
                if (!targetInvalid)
                {
                    switch (skillType)
                    {
                        // These skill types, including None for plain attacks, have no extra rule
                        // at this stage.
                        case EnumsStorage.UnitSkillType.None:
                        case EnumsStorage.UnitSkillType.Summon:
                        case EnumsStorage.UnitSkillType.Meteor:
                        case EnumsStorage.UnitSkillType.Cocoon:
                            {
                                break;
                            }
                        case EnumsStorage.UnitSkillType.Heal:
                            {
                                float maxHealth = _healthAffectUtility.GetData(targetEntity).maxHealth;
                                if (state.IsEnemy)
                                {
                                    maxHealth *= _healthAffectUtility.GetDataHolder(targetEntity).GetMaxHealthMultiplier();
                                }

                                // A heal target stops being valid once it is at or above max
                                // health, or dead. Max health is scaled for enemy units exactly as
                                // in the heal search.
                                targetInvalid = _healthDataRO[targetEntity].currentHealth >= maxHealth || _healthDataRO[targetEntity].currentHealth <= 0;
                                break;
                            }
                        case EnumsStorage.UnitSkillType.AllyResurrection:
                        case EnumsStorage.UnitSkillType.EnemyResurrection:
                            {
                                // Resurrection targets skip the Dead and building-or-unit test
                                // below, since the target is a corpse.
                                ignoreBuildingFilter = true;
                                break;
                            }
                        default:
                            {
                                throw new NotImplementedException($"'{skillType}' type not implement target invalid logic!");
                            }
                    }
                }

                // Read even when the target is already invalid. This decides below whether
                // invalidation also resets the unit.
                var hasDetonationInFly = _explodedInFlyDataRO.HasComponent(targetEntity);

                if (!targetInvalid)
                {
                    // Any of these makes the target invalid: a ForcePosition search filter, a
                    // pending target update, the target being on a tower unless it is the caster
                    // itself, delayed destroy, in-flight detonation, being inside something, or,
                    // unless resurrection, being dead or being neither a building nor a sized
                    // unit.
                    targetInvalid =
                        state.SearchFiler == EnumsStorage.UnitSearchFilter.ForcePosition ||
                        state.NeedTargetUpdate ||
                        (_unitOnTowerDataRO.HasComponent(targetEntity) && targetEntity != state.Entity) ||
                        _delayedDestroyDataRO.HasComponent(targetEntity) ||
                        hasDetonationInFly ||
                        _isInsideDataRO.HasComponent(targetEntity) ||
                        (!ignoreBuildingFilter && (
                           _deadDataRO.HasComponent(targetEntity) ||
                           (
                               !_buildingBaseDataRO.HasComponent(targetEntity) &&
                               !_unitSizeBaseDataRO.HasComponent(targetEntity)))
                        );

                    // A melee player unit in a known area keeps a building only while that
                    // building has an edge point reachable from the unit's area, on top of the
                    // general result above.
                    if (!state.IsEnemy && state.IsMelee && _buildingBaseDataRO.HasComponent(targetEntity) && state.AreaId > 0)
                    {
                        targetInvalid |= !math.any(_globalMap.GetBuildingEdgePoints(_buildingBaseDataRO[targetEntity].currentMapWorldBounds, out float2x4 _, out int4 _, out int4 _, state.AreaId));
                    }

                    // Check for gate and empty gate attr combination marked as invalid if collision over
                    if (withEmptyGateCheck && state.HasEnemyUnitMetadata)
                    {
                        bool isGateOpen = _gateStateDataRO.HasComponent(targetEntity) && _gateStateDataRO[targetEntity].opened;
                        // A collision start time of zero is taken as the gate-collision time
                        // having run out.
                        bool isTimeElapsed = state.EnemyUnitMetadata.openedGateCollisionStartTime == 0;
                        // if gate is opened on time passing recalculate attack target
                        targetInvalid |= isGateOpen && isTimeElapsed;
                    }
                }

                // A still-valid target leaves state and components untouched.
                if (!targetInvalid)
                {
                    return false;
                }

                // A target detonating in flight is reported invalid without resetting the unit's
                // targets or fight state.
                if (hasDetonationInFly)
                {
                    return true;
                }

                // BeginStateSwitch and EndStateSwitch must bracket ResetUnitTargets. The switched
                // FightState is written back into state at the end.
                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);

                ResetUnitTargets(ref state, ref random, withForceCastReset);

                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
                return true;
            }

            /// <summary>
            /// Assigns a cast target and switches the unit's fight state to Cast. When the target
            /// is farther than the padded max cast range, it requests a path to targetMovePosition.
            /// Otherwise it starts the cast through SetCast. A null target changes nothing.
            /// </summary>
            void SetCastTarget(Entity closestTargetEntity, float distanceToTargetSquared, float2 targetPosition, float2 targetMovePosition, ref CurrentInfo state, EnumsStorage.UnitSkillType skillType)
            {
                if (closestTargetEntity == Entity.Null)
                {
                    return;
                }

                // Recorded through _bufferParallel under the batch index rather than written
                // directly to the entity.
                _bufferParallel.AddComponent(
                     state.BatchIndex,
                     state.Entity,
                     new CastTarget(closestTargetEntity, skillType));

                state.FightState.AddState(EnumsStorage.UnitFightStates.Cast);
                // Clears pursuit, patrol pursuit, attack-move and move-hold states so the unit is
                // only in Cast mode.
                state.FightState.RemoveState(EnumsStorage.UnitFightStates.PursueTarget | EnumsStorage.UnitFightStates.PatrolPursueTarget | EnumsStorage.UnitFightStates.MoveAttack | EnumsStorage.UnitFightStates.MoveHold);

                // Unpadded max range is used for targets without UnitSizeBase, such as buildings.
                float maxCastRangeSq = math.pow(state.CastRangeMax(skillType), 2);
                if (_unitSizeBaseDataRO.HasComponent(closestTargetEntity))
                {
                    var unitSizeBaseComponent = _unitSizeBaseDataRO[closestTargetEntity];
                    float unitRadius = unitSizeBaseComponent.value.Value.radius + 0.2f;
                    if (_skillsUtility.HasEnabledSkill(closestTargetEntity, EnumsStorage.UnitSkillType.Cocoon) && _cocoonSkillDataDataRO.HasComponent(closestTargetEntity))
                    {
                        if (_cocoonSkillDataDataRO[closestTargetEntity].IsInActiveState() && _inCastDataRO.HasComponent(closestTargetEntity))
                        {
                            _skillsUtility.GetSkillData(closestTargetEntity, out Components.Skills.CocoonSkill cocoonSkill);
                            unitRadius = cocoonSkill.cocoonRadius + 0.2f;
                        }
                    }

                    // For example, a max cast range of 8 and radius 0.3 give 8.5 squared, which is
                    // 72.25. A target at squared distance 70 is cast on directly.
                    maxCastRangeSq = math.pow(state.CastRangeMax(skillType) + unitRadius, 2);
                }

                if (distanceToTargetSquared > maxCastRangeSq)
                {
                    // Out of range: the unit moves toward the target and SetCast is not called, so
                    // no cast data or InCast is added on this pass.
                    RequestPath(ref state, targetMovePosition);
                    return;
                }

                SetCast(ref state, targetPosition, skillType);
            }

            /// <summary>
            /// Computes the positions, squared distance and range flags used to decide how a unit
            /// proceeds with a cast target. UnitSizeBase is indexed without a check, so the target
            /// must carry it.
            /// </summary>
            void CalculateChecksWithCastTarget(
                ref CurrentInfo state,
                Entity targetEntity,
                EnumsStorage.UnitSkillType skillType,
                out float2 targetPosition,
                out float2 targetMovePosition,
                out float distanceToTargetSq,
                out bool targetToClose,
                out bool collidesMaxCastRange,
                out bool collidesMaxCastSearchRange,
                out bool pathToTargetRequested)
            {
                targetPosition = _translationDataRO[targetEntity].Value.xz;
                // For Meteor, when the target itself has Meteor enabled, the aim point is the
                // stored force-cast target point rather than the entity's position.
                if (skillType == EnumsStorage.UnitSkillType.Meteor
                    && _skillsUtility.HasEnabledSkill(targetEntity, EnumsStorage.UnitSkillType.Meteor))
                {
                    targetPosition = state.InForceCastData.targetPoint;
                }

                targetMovePosition = targetPosition;
                if (skillType == EnumsStorage.UnitSkillType.Meteor
                    && _skillsUtility.HasEnabledSkill(targetEntity, EnumsStorage.UnitSkillType.Meteor)
                    && _globalMap.GetFirstFreePosition(targetMovePosition, out float2 possibleTargetPosition, state.AreaId))
                {
                    targetMovePosition = possibleTargetPosition;
                }

                distanceToTargetSq = math.distancesq(state.Position.xz, targetPosition);

                var unitSizeBaseComponent = _unitSizeBaseDataRO[targetEntity];
                float unitRadius = unitSizeBaseComponent.value.Value.radius + 0.2f;
                if (_skillsUtility.HasEnabledSkill(targetEntity, EnumsStorage.UnitSkillType.Cocoon) && _cocoonSkillDataDataRO.HasComponent(targetEntity))
                {
                    if (_cocoonSkillDataDataRO[targetEntity].IsInActiveState() && _inCastDataRO.HasComponent(targetEntity))
                    {
                        _skillsUtility.GetSkillData(targetEntity, out Components.Skills.CocoonSkill cocoonSkill);
                        unitRadius = cocoonSkill.cocoonRadius + 0.2f;
                    }
                }

                distanceToTargetSq = math.distancesq(state.Position.xz, targetPosition);
                // Both range flags use the same padded max cast range, so they are always equal.
                collidesMaxCastRange = distanceToTargetSq <= math.pow(state.CastRangeMax(skillType) + unitRadius, 2);
                collidesMaxCastSearchRange = distanceToTargetSq <= math.pow(state.CastRangeMax(skillType) + unitRadius, 2);
                // The caster as its own target is never too close. For other targets, the min cast
                // range is padded by the same radius as the max.
                targetToClose = targetEntity != state.Entity && distanceToTargetSq < math.pow(state.CastRangeMin(skillType) + unitRadius, 2);
                // True when the unit is holding and is in none of attack-move, force cast of this
                // skill, patrol or force attack. Also true when a path request is in progress, or
                // a canceled one exists, for a position within TARGET_MOVE_DELTA_SQUARED of
                // targetMovePosition.
                pathToTargetRequested =
                    !(!state.InHold || state.InAttackInMove || state.InForceCast(skillType) || state.InPatrol || state.InForceAttack) ||
                    (
                        state.NavigationAgentStatus.RequestInProgress &&
                        math.distancesq(state.NavigationAgentTarget.RequestPosition, targetMovePosition) <= TARGET_MOVE_DELTA_SQUARED) ||
                    (
                        state.NavigationAgentStatus.CurrentStatus == EnumsStorage.PathRequestStatus.Canceled &&
                        math.distancesq(state.NavigationAgentTarget.TargetPosition, targetMovePosition) <= TARGET_MOVE_DELTA_SQUARED);
            }

            /// <summary>
            /// Computes the positions, squared distance and range flags for an attack target.
            /// Buildings are measured to the nearest point of their bounds rather than their
            /// centre. Units are measured to their centre with radius padding. UnitSizeBase is
            /// indexed without a check for non-building targets.
            /// </summary>
            void CalculateChecksWithTarget(
                ref CurrentInfo state,
                Entity targetEntity,
                out float2 targetMovePosition,
                out float2 targetRawPosition,
                out float distanceToTargetSq,
                out bool targetToClose,
                out bool targetIsBuilding,
                out bool collidesMaxAttackRange,
                out bool collidesMaxSearchRange,
                out bool pathToTargetRequested)
            {
                targetRawPosition = _translationDataRO[targetEntity].Value.xz;
                targetMovePosition = targetRawPosition;
                targetIsBuilding = _buildingBaseDataRO.HasComponent(targetEntity);
                if (targetIsBuilding)
                {
                    float4 rect;
                    int targetAreaId;
                    var isGate = _gateStateDataRO.HasComponent(targetEntity);
                    // The building's world bounds are widened by BOUNDS_OFFSET before the nearest
                    // point to the unit is taken. Distance is then measured to that edge point.
                    rect = _buildingBaseDataRO[targetEntity].currentMapWorldBounds + BOUNDS_OFFSET;
                    targetRawPosition = UtilityMethods.ClosestPointOnRect(rect, state.Position.xz);
                    targetAreaId = _globalMap.GetAreaIdByPosition(targetRawPosition);

                    // When the edge point lies in no area or in a different area from the unit, a
                    // free position in the unit's area is used for movement instead.
                    if (targetAreaId == -1 || targetAreaId != state.AreaId)
                    {
                        if (isGate)
                        {
                            // Gates move toward a free position chosen from the unit's position
                            // and the edge point.
                            _globalMap.GetFirstFreePositionClosePosition(state.Position.xz, targetRawPosition, out targetMovePosition, state.AreaId);
                        }
                        else
                        {
                            // Other buildings search for a free position starting from
                            // targetMovePosition, which at this point still holds the building's
                            // Translation position.
                            _globalMap.GetFirstFreePosition(targetMovePosition, out targetMovePosition, state.AreaId);
                        }
                    }
                    else
                    {
                        targetMovePosition = targetRawPosition;
                    }

                    // Ranged player units in force attack re-aim at the point of the bounds
                    // closest to their move position. This happens only when the building has an
                    // edge point reachable from the unit's area.
                    if (!state.IsMelee && !state.IsEnemy && state.InForceAttack && math.any(_globalMap.GetBuildingEdgePoints(_buildingBaseDataRO[targetEntity].currentMapWorldBounds, out float2x4 _, out int4 _, out int4 _, state.AreaId)))
                    {
                        rect = _buildingBaseDataRO[targetEntity].currentMapWorldBounds + BOUNDS_OFFSET;
                        targetRawPosition = UtilityMethods.ClosestPointOnRect(rect, targetMovePosition);
                    }
                }

                distanceToTargetSq = math.distancesq(state.Position.xz, targetRawPosition);

                // Buildings get no radius padding, because their distance already runs to the
                // widened edge.
                float unitCocoonSphereRadius = 0;
                if (!targetIsBuilding)
                {
                    var unitSizeBaseComponent = _unitSizeBaseDataRO[targetEntity];
                    unitCocoonSphereRadius = unitSizeBaseComponent.value.Value.radius + 0.2f;
                }
                else
                {
                    unitCocoonSphereRadius = 0;
                }

                // Cocoon padding applies only to unit targets with an active cocoon that are in
                // cast.
                if (!targetIsBuilding && _skillsUtility.HasEnabledSkill(targetEntity, EnumsStorage.UnitSkillType.Cocoon) && _cocoonSkillDataDataRO.HasComponent(targetEntity))
                {
                    if (_cocoonSkillDataDataRO[targetEntity].IsInActiveState() && _inCastDataRO.HasComponent(targetEntity))
                    {
                        _skillsUtility.GetSkillData(targetEntity, out Components.Skills.CocoonSkill cocoonSkill);
                        unitCocoonSphereRadius = cocoonSkill.cocoonRadius + 0.2f;
                    }
                }

                // For example, AttackRangeMax 5 and radius 0.5 give 5.5 squared, which is 30.25.
                // The search flag and the min flag use AttackSearchRangeMax and AttackRangeMin
                // padded the same way.
                collidesMaxAttackRange = distanceToTargetSq <= math.pow(state.AttackRangeMax + unitCocoonSphereRadius, 2);
                collidesMaxSearchRange = distanceToTargetSq <= math.pow(state.AttackSearchRangeMax + unitCocoonSphereRadius, 2);
                targetToClose = distanceToTargetSq < math.pow(state.AttackRangeMin + unitCocoonSphereRadius, 2);
                // Same rule as for cast targets, except that any active force cast, via
                // HasInForceCast, counts instead of force cast of one skill type.
                pathToTargetRequested =
                    !(!state.InHold || state.InAttackInMove || state.HasInForceCast || state.InPatrol || state.InForceAttack) ||
                    (
                        state.NavigationAgentStatus.RequestInProgress &&
                        math.distancesq(state.NavigationAgentTarget.RequestPosition, targetMovePosition) <= TARGET_MOVE_DELTA_SQUARED) ||
                    (
                        state.NavigationAgentStatus.CurrentStatus == EnumsStorage.PathRequestStatus.Canceled &&
                        math.distancesq(state.NavigationAgentTarget.TargetPosition, targetMovePosition) <= TARGET_MOVE_DELTA_SQUARED);
            }

            /// <summary>
            /// Starts the cast. It queues game-state updates, adds the skill's cooldown data
            /// component, adds InCast, marks CastInProgress and stops the unit. All component
            /// changes go through _bufferParallel under the batch index. An unsupported skill
            /// throws after the game-state updates have been queued and before InCast is added.
            /// </summary>
            void SetCast(ref CurrentInfo state, float2 targetPosition, EnumsStorage.UnitSkillType skillType)
            {
                _gameStateArchetypesStorage.UpdateGameState(state.BatchIndex, _bufferParallel, GameStateUpdateTaskType.CastSkill);
                if (state.IsOnTower)
                {
                    // Units on towers also get the tower-specific cast update, in addition to the
                    // general one.
                    _gameStateArchetypesStorage.UpdateGameState(state.BatchIndex, _bufferParallel, GameStateUpdateTaskType.CastSkillOnTower);
                }

                switch (skillType)
                {
                    case EnumsStorage.UnitSkillType.Heal:
                        {
                            _bufferParallel.AddComponent(
                                state.BatchIndex,
                                state.Entity,
                                new Components.Skills.HealSkillData(state.HealSKill.cooldown));
                            break;
                        }
                    case EnumsStorage.UnitSkillType.Summon:
                        {
                            _bufferParallel.AddComponent(
                                state.BatchIndex,
                                state.Entity,
                                new Components.Skills.SummonSkillData(state.SummonSkill.cooldown, targetPosition));
                            // Summon and meteor data carry the target position, so those casts aim
                            // at a point rather than an entity.
                            break;
                        }
                    case EnumsStorage.UnitSkillType.EnemyResurrection:
                        {
                            _bufferParallel.AddComponent(
                                state.BatchIndex,
                                state.Entity,
                                new Components.Skills.EnemyResurrectionSkillData(state.EnemyResurrectionSkill.cooldown));
                            break;
                        }
                    case EnumsStorage.UnitSkillType.AllyResurrection:
                        {
                            _bufferParallel.AddComponent(
                                state.BatchIndex,
                                state.Entity,
                                new Components.Skills.PlayerResurrectionSkillData(state.PlayerResurrectionSkill.cooldown));
                            break;
                        }
                    case EnumsStorage.UnitSkillType.Meteor:
                        {
                            _bufferParallel.AddComponent(
                                state.BatchIndex,
                                state.Entity,
                                new Components.Skills.MeteorCastSkillData(state.MeteorCastSkill.cooldown, targetPosition));
                            break;
                        }
                    case EnumsStorage.UnitSkillType.Cocoon:
                        {
                            _bufferParallel.AddComponent(
                                state.BatchIndex,
                                state.Entity,
                                new Components.Skills.CocoonSkillData(state.CocoonSkill.cooldown, Components.Skills.CocoonState.InWaiting));
                            // A cocoon cast starts in the InWaiting state with the skill's
                            // cooldown.
                            break;
                        }
                    default:
                        {
                            throw new NotImplementedException($"'{skillType}' type not implement set cast logic!");
                        }
                }

                _bufferParallel.AddComponent<InCast>(state.BatchIndex, state.Entity);

                state.FightState.AddState(EnumsStorage.UnitFightStates.CastInProgress);

                // The unit is stopped once the cast begins.
                StopUnit(ref state, true);
            }
        }
    }
}
