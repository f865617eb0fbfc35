/*
 * Keeps or picks the attack and cast targets of one unit inside the search job. Each entry point
 * first re-checks a current target or searches for a new one. It then applies the result between
 * `BeginStateSwitch` and `EndStateSwitch` on `_unitFightStateAccessor`, through `SetFightTarget`,
 * `SetCast`, `SetCastTarget`, `RequestPath` or `ResetUnitTargets`. The per-unit `CurrentInfo` and
 * the `Random` stream are passed by ref through every call, so searches and setters read and
 * update the same state. The building and unit searches scan spatial maps around the unit's xz
 * position and return the closest accepted candidate with its squared distance, which callers
 * compare against the current target.
 */
using System.Runtime.CompilerServices;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.Skills;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Systems.UnitDirectControl;
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using static Utility.EnumsStorage;
using static Utility.Extensions;
using static Utility.UtilityMethods;
using Random = Unity.Mathematics.Random;

namespace UngodlyDNO;

public partial class UngodlyAttackSearchSystem : SystemBaseSimulation
{
    internal partial struct SearchJob : IJobEntityBatch
    {
        /// <summary>
        /// Re-checks the stored cast target and decides whether to drop it, walk toward it or start
        /// casting. An invalid target returns before any state switch is opened, so nothing is
        /// written for this unit here.
        /// </summary>
        private void ProcessCastTarget(ref Random random, ref SearchJob.CurrentInfo state)
        {
            Entity target = state.CastTarget.target;
            if (TargetInvalid(target, ref state, ref random, false, state.CastTarget.skillType, false))
            {
                return;
            }

            CalculateChecksWithCastTarget(
                ref state,
                target,
                state.CastTarget.skillType,
                out float2 castPosition,
                out float2 pathPosition,
                out float targetDistanceSq,
                out bool tooClose,
                out bool inCastRange,
                out bool inSearchRange,
                out bool pathRequested);

            // Every branch below falls through to the matching `EndStateSwitch` at the end, so the
            // switch opened here is closed on all paths.
            state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);

            if (state.InCast)
            {
                // While a cast is running, the target is dropped once it leaves search range.
                if (!inSearchRange)
                {
                    ResetUnitTargets(ref state, ref random, false);
                }
                else if (!inCastRange && !pathRequested)
                {
                    // A path is only requested when the unit can walk. A negative `AreaId` means
                    // the unit has no valid area, and a path point in another area of the global
                    // map is treated as unreachable, so either case resets the targets.
                    if (state.IsOnTower ||
                        state.AreaId < 0 ||
                        _globalMap.GetAreaIdByPosition(pathPosition) != state.AreaId)
                    {
                        ResetUnitTargets(ref state, ref random, false);
                    }
                    else
                    {
                        RequestPath(ref state, pathPosition);
                    }
                }
                else if (tooClose)
                {
                    ResetUnitTargets(ref state, ref random, false);
                }
            }
            else if (!inCastRange && state.IsOnTower)
            {
                ResetUnitTargets(ref state, ref random, false);
            }
            else if (!inCastRange && !pathRequested)
            {
                // The path is requested only when the path point lies in the unit's own area.
                if (_globalMap.GetAreaIdByPosition(pathPosition) == state.AreaId)
                {
                    RequestPath(ref state, pathPosition);
                }
            }
            else if (tooClose)
            {
                ResetUnitTargets(ref state, ref random, false);
            }
            else if (inCastRange)
            {
                // Casting starts only in cast range and only when the target is not too close; the
                // earlier branches take every other case.
                SetCast(ref state, castPosition, state.CastTarget.skillType);
            }

            _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
        }

        /// <summary>
        /// Re-checks the current fight target. While fighting, it may swap a building target for a
        /// nearby unit. Before the fight starts, it compares the target with fresh building and
        /// unit searches, switches to a better one, or starts the fight when in attack range.
        /// </summary>
        private void ProcessRegularFightTarget(ref Random random, ref SearchJob.CurrentInfo state)
        {
            Entity target = state.FightTarget.Target;
            if (TargetInvalid(target, ref state, ref random, false, UnitSkillType.None, true))
            {
                return;
            }

            CalculateChecksWithTarget(
                ref state,
                target,
                out float2 pathPosition,
                out float2 targetPosition,
                out float targetDistanceSq,
                out bool tooClose,
                out bool isBuilding,
                out bool inAttackRange,
                out bool inSearchRange,
                out bool pathRequested);

            state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);

            if (state.InFight)
            {
                if (!inSearchRange)
                {
                    ResetUnitTargets(ref state, ref random, false);
                }
                else if (!inAttackRange && !pathRequested)
                {
                    if (state.IsOnTower)
                    {
                        ResetUnitTargets(ref state, ref random, false);
                    }
                    else
                    {
                        RequestPath(ref state, pathPosition);
                    }
                }
                else if (tooClose)
                {
                    // When the target is too close, the unit first tries to kite away from it and
                    // drops the target only if kiting fails.
                    if (!UngTryKite(ref state, ref random, target, targetPosition, isBuilding))
                    {
                        ResetUnitTargets(ref state, ref random, false);
                    }
                }
                else if (!LineOfSightToTargetClear(ref state, target, targetPosition.ToF3()))
                {
                    ResetUnitTargets(ref state, ref random, false);
                }
                else if (isBuilding)
                {
                    // The swap search runs with the short switch radius unless the unit is a
                    // player ranged unit hitting a wall. In that case it searches its full range,
                    // because a unit is preferred over a wall.
                    bool isSwitchFromTarget =
                        state.IsEnemy ||
                        state.IsMelee ||
                        _buildingBaseDataRO[target].value.Value.type != BuildingType.Wall;

                    // The nearby unit replaces the building only when it is a different entity and
                    // lies within the sum of both radii plus `SWITCH_MAX_DISTANCE`. For example,
                    // radii 0.5 and 0.4 give a limit of (0.9 + `SWITCH_MAX_DISTANCE`)², compared
                    // against the squared distance.
                    if (SearchClosestUnitTarget(ref state, ref random, isSwitchFromTarget,
                            out Entity nearUnit, out float2 nearUnitPosition, out float nearUnitDistanceSq,
                            false, UnitSkillType.None, true) &&
                        nearUnit != target &&
                        nearUnitDistanceSq <= math.pow(
                            _unitSizeBaseDataRO[nearUnit].value.Value.radius + SWITCH_MAX_DISTANCE + state.UnitSizeData.radius, 2))
                    {
                        SetFightTarget(nearUnit, nearUnitDistanceSq, nearUnitPosition, ref state, ref random);
                    }
                }
            }
            else if (!inSearchRange)
            {
                ResetUnitTargets(ref state, ref random, false);
            }
            else if (!inAttackRange && !pathRequested)
            {
                if (state.IsOnTower ||
                    state.AreaId < 0 ||
                    _globalMap.GetAreaIdByPosition(pathPosition) != state.AreaId)
                {
                    ResetUnitTargets(ref state, ref random, false);
                }
                else
                {
                    RequestPath(ref state, pathPosition);
                }
            }
            else if (tooClose)
            {
                if (!UngTryKite(ref state, ref random, target, targetPosition, isBuilding))
                {
                    ResetUnitTargets(ref state, ref random, false);
                }
            }
            else if (!LineOfSightToTargetClear(ref state, target, targetPosition.ToF3()))
            {
                ResetUnitTargets(ref state, ref random, false);
            }
            else
            {
                // True only for a player ranged unit whose current target is a wall. Such a unit
                // searches its full range for units and may leave the wall for any unit it finds.
                bool targetIsWall =
                    !state.IsEnemy &&
                    !state.IsMelee &&
                    isBuilding &&
                    _buildingBaseDataRO[target].value.Value.type == BuildingType.Wall;

                // The building search still depends on `SearchTick`. The unit search below runs
                // every call, because it either has the switch flag set or has the tick check
                // ignored.
                bool buildingFound = SearchClosestBuildingTarget(ref state,
                    out Entity building, out float2 buildingPosition, out float buildingDistanceSq,
                    false, UnitSkillType.None);

                bool unitFound = SearchClosestUnitTarget(ref state, ref random, state.IsMelee || !targetIsWall,
                    out Entity unit, out float2 unitPosition, out float unitDistanceSq,
                    false, UnitSkillType.None, targetIsWall);

                // When a player ranged unit finds both a unit and a wall, the unit wins. Otherwise
                // a building is preferred under the `Buildings` filter or when no unit was found.
                bool preferBuilding;
                if (!state.IsEnemy &&
                    !state.IsMelee &&
                    unitFound &&
                    buildingFound &&
                    _buildingBaseDataRO[building].value.Value.type == BuildingType.Wall)
                {
                    preferBuilding = false;
                }
                else
                {
                    preferBuilding = state.SearchFiler == UnitSearchFilter.Buildings || !unitFound;
                }

                // When no unit was found, `unitDistanceSq` is still `float.MaxValue`, so the unit
                // comparison passes. The building must also be closer than the current target.
                if (preferBuilding &&
                    buildingFound &&
                    building != target &&
                    buildingDistanceSq < unitDistanceSq &&
                    buildingDistanceSq < targetDistanceSq)
                {
                    // Without a rival unit, any building inside the search range qualifies.
                    // Otherwise the unit must lie beyond the melee contact radius, or beyond the
                    // capped ranged switch distance, before the building is taken.
                    float switchDistanceSq = state.AttackSearchRangeMaxSq;
                    if (unitFound)
                    {
                        switchDistanceSq = state.IsMelee
                            ? math.pow(_unitSizeBaseDataRO[unit].value.Value.radius + SWITCH_MAX_DISTANCE + state.UnitSizeData.radius, 2)
                            : math.min(SWITCH_MAX_DISTANCE_RANGE_SQ, state.AttackSearchRangeMaxSq);
                    }

                    if (!unitFound || unitDistanceSq > switchDistanceSq)
                    {
                        SetFightTarget(building, buildingDistanceSq, buildingPosition, ref state, ref random);
                        // The switch is closed before each early return so it stays paired with
                        // the `BeginStateSwitch` above.
                        _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
                        return;
                    }
                }

                if (unitFound && unit != target)
                {
                    // The unit replaces the current target when the current target is a wall for a
                    // ranged player unit, when `UngRangedPrefers` picks it for a ranged unit, or
                    // when it is within contact switch distance for a melee unit.
                    bool switchToUnit =
                        targetIsWall ||
                        (!state.IsMelee &&
                         UngRangedPrefers(ref state, unit, unitDistanceSq, target, targetDistanceSq, isBuilding)) ||
                        (state.IsMelee &&
                         unitDistanceSq <= math.pow(
                             _unitSizeBaseDataRO[unit].value.Value.radius + SWITCH_MAX_DISTANCE + state.UnitSizeData.radius, 2));

                    if (switchToUnit)
                    {
                        SetFightTarget(unit, unitDistanceSq, unitPosition, ref state, ref random);
                        _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
                        return;
                    }
                }

                // Out of attack range with a path already requested, the target is kept without
                // starting the fight.
                if (inAttackRange)
                {
                    SetFight(ref state, ref random);
                }
            }

            _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
        }

        /// <summary>
        /// Finds a new cast target for one skill type and sets it. Returns true only when a target
        /// was found and stored, so the caller can fall back to other searches on false.
        /// </summary>
        private bool ProcessRegularCastSearch(ref Random random, ref SearchJob.CurrentInfo state, UnitSkillType skillType)
        {
            Entity foundTarget;
            float2 foundPosition;
            float foundDistanceSq;
            bool found;

            switch (skillType)
            {
                case UnitSkillType.Heal:
                    found = SearchClosestUnitForHeal(ref state, out foundTarget, out foundPosition, out foundDistanceSq);
                    break;
                case UnitSkillType.Summon:
                    found = SearchStateForSummon(ref state, ref random, out foundTarget, out foundPosition, out foundDistanceSq);
                    break;
                case UnitSkillType.EnemyResurrection:
                    found = SearchCorpseForEnemyResurrect(ref state, out foundTarget, out foundPosition, out foundDistanceSq);
                    break;
                case UnitSkillType.AllyResurrection:
                    found = SearchCorpseForPlayerResurrect(ref state, out foundTarget, out foundPosition, out foundDistanceSq);
                    break;
                case UnitSkillType.Meteor:
                    found = SearchStateForMeteorCast(ref state, ref random, out foundTarget, out foundPosition, out foundDistanceSq);
                    break;
                case UnitSkillType.Cocoon:
                    found = SearchForCocoonCast(ref state, ref random, out foundTarget, out foundPosition, out foundDistanceSq);
                    break;
                default:
                    // Skill types without a search routine throw here rather than returning false.
                    throw new System.NotImplementedException($"'{skillType}' type not implement search logic!");
            }

            if (!found)
            {
                return false;
            }

            // The found position is passed for both position arguments of `SetCastTarget`.
            state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
            SetCastTarget(foundTarget, foundDistanceSq, foundPosition, foundPosition, ref state, skillType);
            _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
            return true;
        }

        /// <summary>
        /// Searches for a new fight target when the unit has none. When neither a building nor a
        /// unit is found, the unit is sent back toward a wave point or a defend point instead.
        /// </summary>
        private void ProcessRegularSearch(ref Random random, ref SearchJob.CurrentInfo state)
        {
            float2 waveTargetPoint = default;

            bool buildingFound = SearchClosestBuildingTarget(ref state,
                out Entity building, out float2 buildingPosition, out float buildingDistanceSq,
                false, UnitSkillType.None);

            bool unitFound = SearchClosestUnitTarget(ref state, ref random, false,
                out Entity unit, out float2 unitPosition, out float unitDistanceSq,
                false, UnitSkillType.None, false);

            if (!unitFound && !buildingFound)
            {
                // An attack still in progress keeps the unit as it is, with no movement order.
                if (state.AttackInProgress)
                {
                    return;
                }

                // For a wave enemy whose wave target point has moved, the new point is stored in
                // `InAttackInMove` and a path to it is requested in one state switch.
                if (state.IsWaveEnemy &&
                    _wavesTargetUtility.TargetPointChanged(state.InAttackInMoveData.targetPoint, _translationDataRO, ref waveTargetPoint))
                {
                    state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                    _bufferParallel.SetComponent(state.BatchIndex, state.Entity, new InAttackInMove(waveTargetPoint));
                    RequestPath(ref state, waveTargetPoint);
                    _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
                    return;
                }

                // When the navigation target differs from the stored wave point in any component,
                // the path is re-requested so the wave enemy keeps heading to that point.
                if (state.IsWaveEnemy &&
                    math.any(state.NavigationAgentTarget.TargetPosition != state.InAttackInMoveData.targetPoint))
                {
                    state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                    RequestPath(ref state, state.InAttackInMoveData.targetPoint);
                    _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
                    return;
                }

                // Passing true makes `ReturnToDefendPoint` open and close its own state switch,
                // since none is open on this path.
                ReturnToDefendPoint(ref state, true, out _);
                return;
            }

            state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);

            // A player ranged unit that found both a unit and a wall always takes the unit.
            bool preferUnit =
                !state.IsEnemy &&
                !state.IsMelee &&
                unitFound &&
                buildingFound &&
                _buildingBaseDataRO[building].value.Value.type == BuildingType.Wall;

            // If no unit was found, its distance is `float.MaxValue`, so any found building wins
            // the comparison. Under the `Buildings` filter, a found unit still wins when it is
            // closer.
            if (!preferUnit &&
                (state.SearchFiler == UnitSearchFilter.Buildings || !unitFound) &&
                buildingDistanceSq < unitDistanceSq)
            {
                SetFightTarget(building, buildingDistanceSq, buildingPosition, ref state, ref random);
            }
            else
            {
                SetFightTarget(unit, unitDistanceSq, unitPosition, ref state, ref random);
            }

            _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
        }

        /// <summary>
        /// Sends a defending unit back to its anchor. Returns true when the unit is, or is already
        /// being, moved toward it. `alreadyOnDefendPoint` reports an arrival that made no move
        /// necessary.
        /// </summary>
        private bool ReturnToDefendPoint(ref SearchJob.CurrentInfo state, bool withInnerFightStateUpdate, out bool alreadyOnDefendPoint)
        {
            // Enemies resolve the anchor region on the enemy map, other units on the regular map.
            GlobalMap map = state.IsEnemy ? _globalMapEnemy : _globalMap;
            alreadyOnDefendPoint = false;
            // Returns false when the unit is not defending, ignores its defend point, or the
            // anchor has no region (-1) on the chosen map.
            if (!state.InDefend || state.DefendIgnore || map.GetRegionIdByPosition(state.DefendAnchor) == -1)
            {
                return false;
            }

            // Arrival means a squared distance of at most 2, so within about 1.41 units of the
            // anchor in the xz plane.
            alreadyOnDefendPoint = math.distancesq(state.DefendAnchor, state.Position.xz) <= 2f;
            if (alreadyOnDefendPoint)
            {
                return false;
            }

            // A navigation agent that is not idle is already handling a path request, so true is
            // returned without requesting another.
            if (state.NavigationAgentStatus.CurrentStatus != PathRequestStatus.Idle)
            {
                return true;
            }

            if (withInnerFightStateUpdate)
            {
                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
            }

            RequestPath(ref state, state.DefendAnchor);

            if (withInnerFightStateUpdate)
            {
                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
            }

            return true;
        }

        /// <summary>
        /// Finds the closest building to attack within the attack range, or within the cast range
        /// of `skillType`. An empty siege building found by an enemy takes priority over any other
        /// building. With `returnFirstAvailable`, the search skips line-of-sight checks and stops
        /// at the first accepted building.
        /// </summary>
        private bool SearchClosestBuildingTarget(
            ref SearchJob.CurrentInfo state,
            out Entity foundBuilding,
            out float2 foundPosition,
            out float foundDistanceSq,
            bool returnFirstAvailable,
            UnitSkillType skillType
        )
        {
            bool empty = false;
            bool reallyInCell = false;
            foundBuilding = Entity.Null;
            foundPosition = float2.zero;
            foundDistanceSq = float.MaxValue;

            Entity closestBuilding = Entity.Null;
            float2 closestBuildingPosition = float2.zero;
            float closestBuildingDistanceSq = float.MaxValue;

            Entity siegeBuilding = Entity.Null;
            float2 siegeBuildingPosition = float2.zero;
            float siegeBuildingDistanceSq = float.MaxValue;

            SpatialSearchMap mapBuildings = state.MapBuildings;
            // Without `returnFirstAvailable`, the search runs only on a search tick. It also
            // returns false when there are no enemies or the building map holds no entries.
            if (!(returnFirstAvailable || state.SearchTick) ||
                state.NoEnemies ||
                mapBuildings.CurrentDetailCount == 0)
            {
                return false;
            }

            float searchRangeMax = state.AttackSearchRangeMax;
            float searchRangeMaxSq = state.AttackSearchRangeMaxSq;
            float searchRangeMin = state.AttackRangeMin;
            float searchRangeMinSq = state.AttackRangeMinSq;
            // For a skill, both range bounds come from that skill's cast range, with the squares
            // computed here to match.
            if (skillType != UnitSkillType.None)
            {
                searchRangeMax = state.CastRangeMax(skillType);
                searchRangeMaxSq = math.pow(searchRangeMax, 2);
                searchRangeMin = state.CastRangeMin(skillType);
                searchRangeMinSq = math.pow(searchRangeMin, 2);
            }

            mapBuildings.BeginIterateParallel(state.Position.xz, searchRangeMax, searchRangeMin, _nativeThreadIndex);

            // Iteration stops early once a candidate of either kind is stored and the iterator
            // reports `reallyInCell`. Entries without that flag are always examined.
            while (mapBuildings.IterateParallel(ref empty, ref reallyInCell, _nativeThreadIndex) &&
                   (!reallyInCell || (closestBuilding == Entity.Null && siegeBuilding == Entity.Null)))
            {
                Entity currentEntity = mapBuildings.GetCurrentEntityParallel(_nativeThreadIndex);
                // Entries that are empty, null, or lack building base data or health are not
                // targets.
                if (empty ||
                    currentEntity == Entity.Null ||
                    !_buildingBaseDataRO.HasComponent(currentEntity) ||
                    !_healthDataRO.HasComponent(currentEntity))
                {
                    continue;
                }

                bool isEmptySiege = _towerPlacesUtility.HasPlaces(currentEntity) && _towerPlacesUtility.IsEmpty(currentEntity);
                bool isOpenedGate = _gateStateDataRO.HasComponent(currentEntity) && _gateStateDataRO[currentEntity].opened;
                // An enemy with unit metadata ignores opened gates while
                // `openedGateCollisionStartTime` is still zero.
                if (state.HasEnemyUnitMetadata &&
                    isOpenedGate &&
                    state.EnemyUnitMetadata.openedGateCollisionStartTime == 0f)
                {
                    continue;
                }

                // Distance is measured to the nearest point of the building's world bounds, grown
                // by `BOUNDS_OFFSET`, not to its center.
                float4 bounds = _buildingBaseDataRO[currentEntity].currentMapWorldBounds + BOUNDS_OFFSET;
                float2 closestPoint = ClosestPointOnRect(bounds, state.Position.xz);
                float2 targetPoint = closestPoint;
                float distanceSq = math.distancesq(state.Position.xz, targetPoint);

                // A unit on a tower measures to the building's translation instead. Enemy and
                // melee units only accept buildings whose nearest point lies in their own area.
                if (state.IsOnTower)
                {
                    targetPoint = _translationDataRO[currentEntity].Value.xz;
                    distanceSq = math.distancesq(state.Position.xz, targetPoint);
                }
                else if (state.IsEnemy || state.IsMelee)
                {
                    int regionId = _globalMap.GetRegionIdByPosition(targetPoint);
                    if (regionId < 0 || _globalMap.GetAreaIdByRegion(regionId) != state.AreaId)
                    {
                        continue;
                    }
                }

                // The facing dot starts from the direction to the nearest point and is widened
                // below for ranged enemies looking at empty siege buildings.
                float facingDot = math.dot(state.Forward, math.normalizesafe(targetPoint - state.Position.xz));
                bool inDetectionAngle = false;
                if (state.IsEnemy && !state.IsMelee && isEmptySiege && distanceSq <= searchRangeMaxSq)
                {
                    // The four bound corners are moved into the unit's local space. Corners on
                    // both sides of local x = 0 mean the rectangle crosses the unit's forward
                    // axis, which counts as inside the detection angle.
                    float2 localCornerA = math.mul(state.WorldToLocal, new float4(bounds.xy.ToF3(), 1f)).xz;
                    float2 localCornerB = math.mul(state.WorldToLocal, new float4(bounds.zw.ToF3(), 1f)).xz;
                    float2 localCornerC = math.mul(state.WorldToLocal, new float4(bounds.xw.ToF3(), 1f)).xz;
                    float2 localCornerD = math.mul(state.WorldToLocal, new float4(bounds.zy.ToF3(), 1f)).xz;

                    inDetectionAngle =
                        (localCornerA.x <= 0f || localCornerB.x <= 0f || localCornerC.x <= 0f || localCornerD.x <= 0f) &&
                        (localCornerA.x >= 0f || localCornerB.x >= 0f || localCornerC.x >= 0f || localCornerD.x >= 0f);

                    if (!inDetectionAngle)
                    {
                        // Otherwise the best-aligned of the four corners and the nearest point is
                        // used. A dot of 0.866 gives 30 degrees, which passes a half angle of 45.
                        float dotA = math.dot(state.Forward, math.normalizesafe(bounds.xy - state.Position.xz));
                        float dotB = math.dot(state.Forward, math.normalizesafe(bounds.zw - state.Position.xz));
                        float dotC = math.dot(state.Forward, math.normalizesafe(bounds.xw - state.Position.xz));
                        float dotD = math.dot(state.Forward, math.normalizesafe(bounds.zy - state.Position.xz));
                        facingDot = math.max(dotA, math.max(dotB, math.max(dotC, math.max(dotD, facingDot))));
                        inDetectionAngle = math.degrees(math.acos(facingDot)) <= state.UnitData.rangeUnitDefendDetectionAngleHalf;
                    }
                }

                if (state.IsEnemy &&
                    isEmptySiege &&
                    distanceSq <= siegeBuildingDistanceSq &&
                    distanceSq >= searchRangeMinSq)
                {
                    // Melee enemies accept empty siege buildings within
                    // `EmptySiegeSearchRadiusSq`. Ranged enemies need the building within max
                    // range and inside the detection angle.
                    if ((state.IsMelee && distanceSq <= state.EmptySiegeSearchRadiusSq) ||
                        (!state.IsMelee && distanceSq <= searchRangeMaxSq && inDetectionAngle))
                    {
                        if (returnFirstAvailable || LineOfSightToTargetClear(ref state, currentEntity, closestPoint.ToF3()))
                        {
                            siegeBuilding = currentEntity;
                            siegeBuildingPosition = closestPoint;
                            siegeBuildingDistanceSq = distanceSq;
                            if (returnFirstAvailable)
                            {
                                break;
                            }

                            continue;
                        }
                    }
                }

                // Any building not already handled as an enemy's empty siege goes through the
                // plain closest-in-range test. The `<=` means a later building at the same
                // distance replaces an earlier one.
                if (!state.IsEnemy || !isEmptySiege)
                {
                    if (distanceSq <= closestBuildingDistanceSq &&
                        distanceSq >= searchRangeMinSq &&
                        distanceSq <= searchRangeMaxSq)
                    {
                        // Melee units that are not wave enemies skip buildings they cannot reach
                        // along a free grid line.
                        if (state.IsMelee &&
                            !state.IsWaveEnemy &&
                            !_globalMap.GridTraversalFree(state.Position.xz, closestPoint))
                        {
                            continue;
                        }

                        if (returnFirstAvailable || LineOfSightToTargetClear(ref state, currentEntity, closestPoint.ToF3()))
                        {
                            closestBuilding = currentEntity;
                            closestBuildingPosition = closestPoint;
                            closestBuildingDistanceSq = distanceSq;
                            if (returnFirstAvailable)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // A siege building found by the loop is returned ahead of a closer ordinary building.
            if (siegeBuilding != Entity.Null)
            {
                foundBuilding = siegeBuilding;
                foundPosition = siegeBuildingPosition;
                foundDistanceSq = siegeBuildingDistanceSq;
            }
            else if (closestBuilding != Entity.Null)
            {
                foundBuilding = closestBuilding;
                foundPosition = closestBuildingPosition;
                foundDistanceSq = closestBuildingDistanceSq;
            }

            return foundBuilding != Entity.Null;
        }

        /// <summary>
        /// Finds the closest unit to attack or cast on. The search range is shortened when
        /// `isSwitchFromTarget` is set. Player units under the `Priority` filter search the high,
        /// medium and low priority maps in that order.
        /// </summary>
        private bool SearchClosestUnitTarget(
            ref SearchJob.CurrentInfo state,
            ref Random random,
            bool isSwitchFromTarget,
            out Entity foundUnit,
            out float2 foundUnitPosition,
            out float foundUnitDistanceSq,
            bool returnFirstAvailable,
            UnitSkillType skillType,
            bool ignoreTickCheck = false
        )
        {
            // `UngUtilitySearch` is cleared on every call before any early return.
            state.UngUtilitySearch = false;
            foundUnit = Entity.Null;
            foundUnitPosition = float2.zero;
            foundUnitDistanceSq = float.MaxValue;
            // The search tick is only required when none of `returnFirstAvailable`,
            // `isSwitchFromTarget` or `ignoreTickCheck` is set.
            if ((!returnFirstAvailable && !isSwitchFromTarget && !ignoreTickCheck && !state.SearchTick) ||
                state.NoEnemies)
            {
                return false;
            }

            float searchRangeMax = state.AttackSearchRangeMax;
            float searchRangeMin = state.AttackRangeMin;
            if (skillType != UnitSkillType.None)
            {
                searchRangeMax = state.CastRangeMax(skillType);
                searchRangeMin = state.CastRangeMin(skillType);
            }

            // The switch range replaces the attack or cast range, even for a skill search. Melee
            // units use their own radius plus `SWITCH_MAX_DISTANCE`; ranged units use
            // `SWITCH_MAX_DISTANCE_RANGE` capped by their search range.
            if (isSwitchFromTarget)
            {
                searchRangeMax = state.IsMelee
                    ? state.UnitSizeData.radius + SWITCH_MAX_DISTANCE
                    : math.min(SWITCH_MAX_DISTANCE_RANGE, state.AttackSearchRangeMax);
            }

            int currentPowerForSearch = 0;
            if (state.SearchFiler != UnitSearchFilter.Priority || state.IsEnemy || returnFirstAvailable)
            {
                return ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, false,
                    searchRangeMax, searchRangeMin, ref currentPowerForSearch,
                    out foundUnit, out foundUnitPosition, out foundUnitDistanceSq,
                    state.Map, returnFirstAvailable);
            }

            // The `||` chain stops at the first priority map that yields a unit.
            // `currentPowerForSearch` is passed by ref to each call, so later maps start from the
            // power reached in earlier ones.
            return ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, true,
                       searchRangeMax, searchRangeMin, ref currentPowerForSearch,
                       out foundUnit, out foundUnitPosition, out foundUnitDistanceSq,
                       state.MapEnemyHighPriority, false) ||
                   ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, true,
                       searchRangeMax, searchRangeMin, ref currentPowerForSearch,
                       out foundUnit, out foundUnitPosition, out foundUnitDistanceSq,
                       state.MapEnemyMediumPriority, false) ||
                   ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, true,
                       searchRangeMax, searchRangeMin, ref currentPowerForSearch,
                       out foundUnit, out foundUnitPosition, out foundUnitDistanceSq,
                       state.MapEnemyLowPriority, false);
        }

        /// <summary>
        /// Scans one spatial map for the closest valid unit, honoring priority filters and line of
        /// sight. For wave melee enemies, it then discards a found melee unit that lies neither in
        /// a forward strip nor near attack range.
        /// </summary>
        private bool VanillaProcessClosestUnitSearchTarget(
            ref SearchJob.CurrentInfo state,
            ref Random random,
            bool isSwitchFromTarget,
            bool isPrioritySearch,
            float searchRangeMax,
            float searchRangeMin,
            ref int currentPowerForSearch,
            out Entity foundUnit,
            out float2 foundUnitPosition,
            out float foundUnitDistanceSq,
            SpatialSearchMap map,
            bool returnFirstAvailable
        )
        {
            foundUnit = Entity.Null;
            foundUnitPosition = float2.zero;
            foundUnitDistanceSq = float.MaxValue;
            if (map.CurrentDetailCount == 0)
            {
                return false;
            }

            float minDistance = float.MaxValue;
            float waveMeleeCandidateEnemyRadius = float.MaxValue;

            bool applyWaveMeleeLineSearch = state.IsWaveEnemy && state.IsMelee && !returnFirstAvailable;

            map.BeginIterateParallel(state.Position.xz, searchRangeMax, searchRangeMin, _nativeThreadIndex);

            bool empty = false;
            bool reallyInCell = false;
            CocoonSkill cocoonSkill = default;
            // A priority search examines every entry. Otherwise iteration ends at the first
            // `reallyInCell` entry after a unit is found.
            while (map.IterateParallel(ref empty, ref reallyInCell, _nativeThreadIndex) &&
                   ((isPrioritySearch || !reallyInCell) || foundUnit == Entity.Null))
            {
                Entity currentEntity = map.GetCurrentEntityParallel(_nativeThreadIndex);
                // Units on towers and entries without size data are never candidates.
                if (empty ||
                    currentEntity == Entity.Null ||
                    !_unitSizeBaseDataRO.HasComponent(currentEntity) ||
                    _unitOnTowerDataRO.HasComponent(currentEntity))
                {
                    continue;
                }

                float3 candidatePosition = _translationDataRO[currentEntity].Value;
                int candidateMapRegionId = _globalMap.GetRegionIdByPosition(candidatePosition.xz);
                // Unless the searcher is on a tower, a candidate must stand in a map region. Melee
                // searchers also need the candidate in their own area.
                if (!state.IsOnTower &&
                    (candidateMapRegionId < 0 ||
                     (state.IsMelee && _globalMap.GetAreaIdByRegion(candidateMapRegionId) != state.AreaId)))
                {
                    continue;
                }

                // The power is copied so it is only committed to `currentPowerForSearch` when the
                // candidate is accepted. `empty` is reused here as the filter's reject flag. With
                // `returnFirstAvailable` the filter is not called, and `empty` keeps the false
                // value checked above.
                int currentPower = currentPowerForSearch;
                bool filterPassed =
                    !returnFirstAvailable &&
                    CheckUnitPriorityFilters(isPrioritySearch, currentEntity, ref currentPower, out empty);

                if (empty)
                {
                    continue;
                }

                // For a ranged unit with a positive `rangeUnitSearchRangeDelta`, a coin flip per
                // candidate widens the best-distance test. With a best distance of 10 and a delta
                // of 2, a candidate at 12 can replace the closer one.
                bool extendSearchForRangeUnit = !state.IsMelee &&
                                                state.UnitData.rangeUnitSearchRangeDelta > 0 &&
                                                random.NextBool();

                float distance = math.distance(state.Position.xz, candidatePosition.xz);
                float distancePowTwo = math.pow(distance, 2);
                UnitSizeBase candidateSizeBase = _unitSizeBaseDataRO[currentEntity];
                // Range bounds are padded by the candidate's radius plus 0.2, or by its cocoon
                // radius plus 0.2 while an active cocoon is being cast. With max range 8 and
                // radius 0.5, candidates up to 8.7 are in range.
                float candidateRadiusOffset = candidateSizeBase.value.Value.radius + 0.2f;
                if (_skillsUtility.HasEnabledSkill(currentEntity, UnitSkillType.Cocoon) &&
                    _cocoonSkillDataDataRO.HasComponent(currentEntity) &&
                    _cocoonSkillDataDataRO[currentEntity].IsInActiveState() &&
                    _inCastDataRO.HasComponent(currentEntity))
                {
                    _skillsUtility.GetSkillData(currentEntity, ref cocoonSkill);
                    candidateRadiusOffset = cocoonSkill.cocoonRadius + 0.2f;
                }

                bool atMaxRangeOffset =
                    distancePowTwo <= math.pow(searchRangeMax + candidateRadiusOffset, 2);
                bool atMinRangeOffset =
                    distancePowTwo >= math.pow(searchRangeMin + candidateRadiusOffset, 2);
                // On the first candidate `minDistance` is `float.MaxValue`, and its square
                // overflows to infinity, so the test passes.
                bool withinBestDistance = distancePowTwo <= math.pow(minDistance + (extendSearchForRangeUnit ? state.UnitData.rangeUnitSearchRangeDelta : 0), 2);
                // Only melee units that are switching targets and are not wave enemies require a
                // free grid line to the candidate.
                bool targetIsNotBehindSiegeBase =
                    !isSwitchFromTarget ||
                    !state.IsMelee ||
                    state.IsWaveEnemy ||
                    _globalMap.GridTraversalFree(state.Position.xz, candidatePosition.xz);
                // A candidate that passes the priority filter is accepted even when it is farther
                // than the current best.
                if (atMaxRangeOffset && atMinRangeOffset && (filterPassed || withinBestDistance) && targetIsNotBehindSiegeBase &&
                    (returnFirstAvailable || LineOfSightToTargetClear(ref state, currentEntity, candidatePosition)))
                {
                    foundUnit = currentEntity;
                    foundUnitPosition = candidatePosition.xz;
                    foundUnitDistanceSq = distancePowTwo;
                    minDistance = distance;
                    currentPowerForSearch = currentPower;

                    // The accepted radius padding is kept for the forward-strip test after the
                    // loop.
                    if (applyWaveMeleeLineSearch)
                    {
                        waveMeleeCandidateEnemyRadius = candidateRadiusOffset;
                    }

                    if (returnFirstAvailable)
                    {
                        break;
                    }
                }
            }

            if (foundUnit != Entity.Null &&
                applyWaveMeleeLineSearch &&
                _meleeUnitDataRO.HasComponent(foundUnit))
            {
                // The found unit's position is moved into the searcher's local space. The strip
                // has width `_waveMeleeEnemySearchRect.x`, centered on the forward axis, and depth
                // up to the smaller of the search range and `_waveMeleeEnemySearchRect.y`.
                float2 localCandidateEnemyPosition = math.mul(
                            state.WorldToLocal,
                            new float4(foundUnitPosition.ToF3(), 1)
                        ).xz;

                float2 searchRect = new float2(
                        _waveMeleeEnemySearchRect.x * 0.5f,
                        math.min(searchRangeMax, _waveMeleeEnemySearchRect.y)
                    );

                bool waveMeleeSearchRectIntersectionFound =
                        CircleIntersectRect(
                            rect: new float4(-searchRect.x, 0, searchRect.x, searchRect.y),
                            circle: localCandidateEnemyPosition,
                            circleRadius: waveMeleeCandidateEnemyRadius
                        );

                // A unit outside the strip is kept only within attack range plus its padding plus
                // `_waveMeleeEnemySearchRadiusOverride`; otherwise the search reports no unit.
                if (!waveMeleeSearchRectIntersectionFound &&
                      foundUnitDistanceSq>math.pow(state.AttackRangeMax + waveMeleeCandidateEnemyRadius + _waveMeleeEnemySearchRadiusOverride,2))
                {
                    foundUnit = Entity.Null;
                }
            }

            return foundUnit != Entity.Null;
        }
    }
}
