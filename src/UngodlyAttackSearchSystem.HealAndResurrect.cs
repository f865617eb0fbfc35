/*
 * Chooses cast targets for healer and resurrector units inside SearchJob, and builds the per-chunk
 * CurrentInfo record that those searches read through a ref parameter. Each search first checks a
 * flag in _ungTune. When the flag is off, it returns whatever the matching Vanilla method yields.
 * Otherwise it walks a SpatialSearchMap around the caster's xz position, using the thread-indexed
 * Begin, Iterate and GetCurrent calls. The heal search scores wounded friendly units and can fall
 * back to the caster itself, while both corpse searches keep the closest corpse within the squared
 * maximum cast range. The CurrentInfo constructor records which components the chunk has and gives
 * every other field a zero or default value.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using static Utility.EnumsStorage;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.Skills;
using Components.Structs;
using static Components.Navigation;
using Systems.FightSystems;
using Systems;
using Systems.UnitDirectControl;

namespace UngodlyDNO
{
    public partial class UngodlyAttackSearchSystem : SystemBaseSimulation
    {
        // Copy of the game's search job with the triage healer and nearest-corpse
        // search logic added on top.
        internal partial struct SearchJob : IJobEntityBatch
        {
            #region Patched searches

            // When Triage is on we iterate the whole cast range and pick the
            // candidate that maximises
            // hp_deficit * distance_penalty * in_fight_bonus * power_bonus.
            private bool SearchClosestUnitForHeal(
                ref CurrentInfo state,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                // With HealerTriage off, all four results come straight from
                // VanillaSearchClosestUnitForHeal and none of the scoring below runs.
                if (!_ungTune.HealerTriage)
                    return VanillaSearchClosestUnitForHeal(
                        ref state, out foundTarget, out foundTargetPosition, out foundTargetDistanceSq);

                // isOut and isInit are iterator state: they are passed by ref into every
                // IterateParallel call of this loop and are not reset inside it.
                bool isOut = false;
                bool isInit = false;
                // Scratch value reused across candidates; GetSkillData fills it only when a
                // candidate has an active cocoon.
                CocoonSkill cocoonSkill = default;

                // The out parameters are assigned before the loop so every return path has them
                // set; a float.MaxValue distance marks that nothing has been found yet.
                foundTarget = Entity.Null;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                float castRangeMin = state.CastRangeMin(UnitSkillType.Heal);
                float castRangeMax = state.CastRangeMax(UnitSkillType.Heal);
                // Every score is a product of non-negative factors. Because the running best
                // starts at zero and the comparison is strictly greater, a candidate needs a score
                // above zero to be picked, and on equal scores the first one met is kept.
                float bestScore = 0f;

                // The friendly map is scanned between the minimum and maximum heal cast ranges
                // around the caster. The same _nativeThreadIndex goes to the Begin, Iterate and
                // GetCurrent calls so that they all work on one iteration.
                state.MapFriendly.BeginIterateParallel(
                    state.Position.xz,
                    castRangeMax,
                    castRangeMin,
                    _nativeThreadIndex);
                while (state.MapFriendly.IterateParallel(ref isOut, ref isInit, _nativeThreadIndex))
                {
                    Entity entity = state.MapFriendly.GetCurrentEntityParallel(_nativeThreadIndex);
                    // Skips entries the iterator flags with isOut, null entities, the caster
                    // itself, units standing on towers, and anything without a size or health
                    // component. Later lines read size and health with no further checks.
                    if (isOut
                        || entity == Entity.Null
                        || state.Entity == entity
                        || !_unitSizeBaseDataRO.HasComponent(entity)
                        || _unitOnTowerDataRO.HasComponent(entity)
                        || !_healthDataRO.HasComponent(entity))
                        continue;

                    float2 position = _translationDataRO[entity].Value.xz;
                    // A negative region id means the position has no region; such candidates are
                    // dropped unless the caster itself is on a tower.
                    int candidateRegion = _globalMap.GetRegionIdByPosition(position);
                    // Melee healers that are not on a tower also require the candidate's region to
                    // belong to the caster's own area.
                    if (!state.IsOnTower &&
                        (candidateRegion < 0
                         || (state.IsMelee && _globalMap.GetAreaIdByRegion(candidateRegion) != state.AreaId)))
                        continue;

                    float hp = _healthDataRO[entity].currentHealth;
                    // Current health is compared against the max health reported by
                    // _healthAffectUtility, not a value stored in the health component.
                    float maxHp = _healthAffectUtility.GetData(entity).maxHealth;
                    // For enemy casters, each candidate's max health is scaled by that candidate's
                    // own multiplier. With max 100 and a multiplier of 1.5 the limit becomes 150,
                    // so a unit at 120 still counts as wounded.
                    if (state.IsEnemy)
                        maxHp *= _healthAffectUtility.GetDataHolder(entity).GetMaxHealthMultiplier();

                    // Full-health and dead units are skipped. Since hp is then above zero and
                    // below maxHp, maxHp is positive, which keeps the division in hpDeficit below
                    // well defined.
                    if (hp >= maxHp || hp <= 0f)
                        continue;

                    float distanceSq = math.distancesq(state.Position.xz, position);
                    UnitSizeBase unitSize = _unitSizeBaseDataRO[entity];
                    // The reach test measures to the target's edge, not its centre: its radius
                    // plus a 0.2 margin is added to both cast range bounds.
                    float candidateRadius = unitSize.value.Value.radius + 0.2f;

                    // A candidate that is casting an active cocoon has its body radius replaced by
                    // the cocoon radius plus the margin. All four checks must pass before
                    // GetSkillData reads the skill.
                    if (_skillsUtility.HasEnabledSkill(entity, UnitSkillType.Cocoon)
                        && _cocoonSkillDataDataRO.HasComponent(entity)
                        && _cocoonSkillDataDataRO[entity].IsInActiveState()
                        && _inCastDataRO.HasComponent(entity))
                    {
                        _skillsUtility.GetSkillData(entity, ref cocoonSkill);
                        candidateRadius = cocoonSkill.cocoonRadius + 0.2f;
                    }

                    // Example: castRangeMax 10 and radius 0.5 give a padded limit of 10.7, squared
                    // 114.49; a candidate at distance 10.5, distanceSq 110.25, passes.
                    if (distanceSq > math.pow(castRangeMax + candidateRadius, 2f))
                        continue;
                    // The same padded test on the minimum range drops candidates that sit too
                    // close to the caster.
                    if (distanceSq < math.pow(castRangeMin + candidateRadius, 2f))
                        continue;

                    // Fraction of health missing, strictly between 0 and 1 after the filter above;
                    // 40 of 100 gives 0.6.
                    float hpDeficit = 1f - (hp / maxHp);
                    // Falls off linearly from 1 at the caster to 0.5 at castRangeMax and beyond,
                    // and math.max guards the division against a zero range. Distance 5 with a
                    // range of 10 gives 1 - 0.5 * 0.5 = 0.75.
                    float distancePenalty = 1f - 0.5f * math.saturate(
                        math.sqrt(distanceSq) / math.max(castRangeMax, 0.01f));
                    // Units that carry the in-fight component get a quarter more weight.
                    float inFightBonus = _ungInFightDataRO.HasComponent(entity) ? 1.25f : 1f;
                    float powerBonus = 1f;
                    if (_unitBaseDataRO.HasComponent(entity))
                    {
                        UnitBase u = _unitBaseDataRO[entity];
                        // Maps powerLevel 0 to 25 onto 0.75 to 1, clamped at both ends; powerLevel
                        // 10 gives 0.75 + 0.25 * 0.4 = 0.85. Units without the base data component
                        // keep a bonus of 1.
                        powerBonus = 0.75f + 0.25f * math.saturate(u.value.Value.powerLevel / 25f);
                    }

                    // Example: 0.6 * 0.75 * 1.25 * 0.85 = 0.478125. The health deficit dominates,
                    // since distance can at most halve a score and power can cut it by a quarter.
                    float score = hpDeficit * distancePenalty * inFightBonus * powerBonus;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        foundTarget = entity;
                        foundTargetPosition = position;
                        foundTargetDistanceSq = distanceSq;
                    }
                }

                // Self is tried only when no other unit qualified. It uses the same
                // wounded-but-alive test and enemy multiplier, and reports a distance of zero.
                if (foundTarget == Entity.Null)
                {
                    // Fall back to self-heal.
                    float selfHp = _healthDataRO[state.Entity].currentHealth;
                    float selfMax = _healthAffectUtility.GetData(state.Entity).maxHealth;
                    if (state.IsEnemy)
                        selfMax *= _healthAffectUtility.GetDataHolder(state.Entity).GetMaxHealthMultiplier();
                    if (selfHp < selfMax && selfHp > 0f)
                    {
                        foundTarget = state.Entity;
                        foundTargetPosition = state.Position.xz;
                        foundTargetDistanceSq = 0f;
                    }
                }
                else
                {
                    // Counted only when another unit was chosen, never for self-heal. Interlocked
                    // keeps the increment atomic, because batches of this job run on separate
                    // threads and share the static counter.
                    Interlocked.Increment(ref UngodlyStats.AiTriage);
                }
                // True for an ally or for self. False leaves foundTarget as Entity.Null and the
                // distance at float.MaxValue.
                return foundTarget != Entity.Null;
            }

            // Picks the nearest corpse inside the resurrect cast range.
            private bool SearchCorpseForEnemyResurrect(
                ref CurrentInfo state,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                // With NearestCorpse off, all four results come unchanged from
                // VanillaSearchCorpseForEnemyResurrect.
                if (!_ungTune.NearestCorpse)
                    return VanillaSearchCorpseForEnemyResurrect(
                        ref state, out foundTarget, out foundTargetPosition, out foundTargetDistanceSq);

                // foundTarget is set to the caster and the loop never changes it. The chosen
                // corpse is reported only through its position and squared distance, with found as
                // the return value.
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // An empty corpse map returns false at once, before any cast range is read.
                if (_corpsesMap.CurrentDetailCount == 0)
                    return false;

                float castRangeMin = state.CastRangeMin(UnitSkillType.EnemyResurrection);
                float castRangeMax = state.CastRangeMax(UnitSkillType.EnemyResurrection);
                // Squared once so the loop can compare against distancesq without a square root; a
                // range of 8 gives 64.
                float castRangeMaxSq = math.pow(castRangeMax, 2f);
                bool found = false;
                _corpsesMap.BeginIterateParallel(state.Position.xz, castRangeMax, castRangeMin, _nativeThreadIndex);
                bool isOut = false;
                bool isInit = false;
                while (_corpsesMap.IterateParallel(ref isOut, ref isInit, _nativeThreadIndex))
                {
                    Entity entity = _corpsesMap.GetCurrentEntityParallel(_nativeThreadIndex);
                    // Skips entries flagged isOut, default entities, and corpses without a
                    // Translation, which the position read below needs.
                    if (isOut || entity == default || !_translationDataRO.HasComponent(entity))
                        continue;

                    float2 position = _translationDataRO[entity].Value.xz;
                    float d2 = math.distancesq(position, state.Position.xz);
                    // Keeps a corpse only if it lies within range and strictly nearer than the
                    // best so far. With two corpses at squared distance 30, the first one seen
                    // stays; one at 70 against a limit of 64 is ignored.
                    if (d2 <= castRangeMaxSq && d2 < foundTargetDistanceSq)
                    {
                        foundTargetPosition = position;
                        foundTargetDistanceSq = d2;
                        found = true;
                    }
                }

                // found is set only when a corpse is kept, so false means none lay in range and
                // the position is still float2.zero.
                return found;
            }

            // Mirror of SearchCorpseForEnemyResurrect on the player side. Needs free
            // population and skips corpses on unreachable map cells.
            private bool SearchCorpseForPlayerResurrect(
                ref CurrentInfo state,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                // With NearestCorpse off, all four results come unchanged from
                // VanillaSearchCorpseForPlayerResurrect.
                if (!_ungTune.NearestCorpse)
                    return VanillaSearchCorpseForPlayerResurrect(
                        ref state, out foundTarget, out foundTargetPosition, out foundTargetDistanceSq);

                // As on the enemy side, foundTarget stays the caster; the result is carried by the
                // position, the squared distance and the return value.
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // Gives up when there are no corpses or no free population. With a maximum of 20
                // and a current value of 20, the difference is 0 and the search does not run.
                if (_enemyCorpsesMap.CurrentDetailCount == 0 || _populationMaxValue - _populationValue <= 0)
                    return false;

                float castRangeMin = state.CastRangeMin(UnitSkillType.AllyResurrection);
                float castRangeMax = state.CastRangeMax(UnitSkillType.AllyResurrection);
                float castRangeMaxSq = math.pow(castRangeMax, 2f);
                bool found = false;
                // Unlike the enemy-side search, this one iterates _enemyCorpsesMap and uses the
                // AllyResurrection cast ranges.
                _enemyCorpsesMap.BeginIterateParallel(state.Position.xz, castRangeMax, castRangeMin, _nativeThreadIndex);
                bool isOut = false;
                bool isInit = false;
                while (_enemyCorpsesMap.IterateParallel(ref isOut, ref isInit, _nativeThreadIndex))
                {
                    Entity entity = _enemyCorpsesMap.GetCurrentEntityParallel(_nativeThreadIndex);
                    // Applies the same entry filter as the enemy-side loop, for the same reason.
                    if (isOut || entity == default || !_translationDataRO.HasComponent(entity))
                        continue;

                    float2 position = _translationDataRO[entity].Value.xz;
                    // Corpses on cells flagged Unreachable are skipped, as in the game's search.
                    if (UtilityMethods.IsAllBitSet(
                        _globalMap.GetFullMapCellValueByPos(position), GlobalMapCellFlags.Unreachable))
                        continue;
                    // From here on, the distance limit and nearest-corpse selection match the
                    // enemy-side search.
                    float d2 = math.distancesq(position, state.Position.xz);
                    if (d2 <= castRangeMaxSq && d2 < foundTargetDistanceSq)
                    {
                        foundTargetPosition = position;
                        foundTargetDistanceSq = d2;
                        found = true;
                    }
                }

                // False means no reachable corpse lay within range, or the early population or
                // empty-map check stopped the search.
                return found;
            }

            #endregion

            private partial struct CurrentInfo
            {
                /// <summary>
                /// A public, writable field, unlike the other per-unit data, which is exposed only
                /// through read-only properties.
                /// </summary>
                public UnitFightState FightState;

                private int _batchIndex;

                private Entity _e;

                private Entity _towerEntity;

                private int _objectId;

                private UnitBaseData _unitData;

                private UnitSizeBaseData _unitSizeData;

                private PickableSpawnerOnDestroy _pickableSpawnerOnDestroy;

                private bool _needTargetUpdate;

                private bool _searchTick;

                private bool _noEnemies;

                private bool _isEnemyResurrector;

                private bool _isPlayerResurrector;

                private bool _isMeteorCaster;

                private bool _isCocoonCaster;

                private bool _isSummoner;

                private bool _isHealer;

                private bool _isCavalry;

                private bool _isMelee;

                private bool _isRange;

                private bool _isOnTower;

                private bool _isEnemy;

                private bool _isWaveEnemy;

                private bool _hasLoiteringData;

                private bool _ignoreTargetsBehindObstacles;

                private bool _hasEnemyUnitMetadata;

                private bool _isCaster;

                /// <summary>
                /// A UnitSkillType flag set; the constructor sets one bit for each skill data
                /// component found on the chunk.
                /// </summary>
                private UnitSkillType _castInCooldown;

                private UnitSkillType _enabledSkillsMask;

                private bool _inAttackInMove;

                private bool _inFight;

                private bool _inCast;

                private bool _inDefend;

                private bool _defendIgnore;

                private bool _inForceAttack;

                private bool _inForceCast;

                private bool _inHold;

                private bool _inPatrol;

                private int _currentTargetPower;

                private bool _hasFightTarget;

                private bool _hasCastTarget;

                private bool _attackInProgress;

                private AgentTarget _navigationAgentTarget;

                private AgentStatus _navigationAgentStatus;

                private float3 _position;

                private quaternion _rotation;

                private float2 _defendAnchor;

                private float2 _forward;

                private float4x4 _worldToLocal;

                private int _regionId;

                private int _areaId;

                private UnitSearchFilter _searchFiler;

                private float _attackRangeMin;

                private float _attackRangeMax;

                private float _attackSearchRangeMax;

                private float _towerMinRange;

                private float _towerMaxRangeModify;

                private float _attackRangeMinSq;

                private float _attackRangeMaxSq;

                private float _attackSearchRangeMaxSq;

                private float _emptySiegeSearchRadiusSq;

                private EnemyResurrectionSkill _enemyResurrectionSkill;

                private PlayerResurrectionSkill _playerResurrectionSkill;

                private MeteorCastSkill _meteorCastSkill;

                private CocoonSkill _cocoonSkill;

                private SummonSkill _summonSkill;

                private HealerSkill _healSKill;

                private CavalrySkill _cavalrySkill;

                private SkillsData _skillsData;

                /// <summary>
                /// Spatial maps the searches can iterate. The heal search walks MapFriendly, while
                /// the corpse searches use the job's own _corpsesMap and _enemyCorpsesMap instead.
                /// </summary>
                private SpatialSearchMap _map;

                private SpatialSearchMap _mapEnemyHighPriority;

                private SpatialSearchMap _mapEnemyMediumPriority;

                private SpatialSearchMap _mapEnemyLowPriority;

                private SpatialSearchMap _mapFriendly;

                private SpatialSearchMap _mapBuildings;

                private bool _hasAttackCooldown;

                private bool _hasWayTrackData;

                private InForceAttack _inForceAttackData;

                private InAttackInMove _inAttackInMoveData;

                private InForceCast _inForceCastData;

                private CastTarget _castTargetData;

                private FightTarget _fightTargetData;

                private InPatrol _inPatrolData;

                private Enemy _enemyData;

                private EnemyUnitMetadata _enemyUnitMetadata;

                private bool _hasRageSkillData;

                private bool _hasBerserkSkillData;

                private bool _hasLastStandSkillData;

                private bool _hasPickableSpawnerOnDestroy;

                /// <summary>
                /// The Ung-prefixed fields are public and mutable so that code holding the struct
                /// by ref can write them directly; the constructor sets all four to false or zero.
                /// </summary>
                public bool UngUtilitySearch;

                public float UngBestScore;
                public float UngSearchRange;

                public float UngMyDps;

                public int BatchIndex => _batchIndex;

                public Entity Entity => _e;

                public Entity TowerEntity => _towerEntity;

                public int ObjectId => _objectId;

                public UnitBaseData UnitData => _unitData;

                public UnitSizeBaseData UnitSizeData => _unitSizeData;

                public bool NeedTargetUpdate => _needTargetUpdate;

                public bool SearchTick => _searchTick;

                public bool NoEnemies => _noEnemies;

                public bool IsCavalry => _isCavalry;

                public bool IsMelee => _isMelee;

                public bool IsRange => _isRange;

                public bool IsOnTower => _isOnTower;

                public bool IsEnemy => _isEnemy;

                public bool IsWaveEnemy => _isWaveEnemy;

                public bool HasLoiteringData => _hasLoiteringData;

                public bool IgnoreTargetsBehindObstacles => _ignoreTargetsBehindObstacles;

                public bool HasEnemyUnitMetadata => _hasEnemyUnitMetadata;

                public bool IsCaster => _isCaster;

                public bool InAttackInMove => _inAttackInMove;

                public bool InFight => _inFight;

                public bool InCast => _inCast;

                public bool InDefend => _inDefend;

                public bool DefendIgnore => _defendIgnore;

                public bool InForceAttack => _inForceAttack;

                /// <summary>
                /// Exposes _inForceCast under a Has prefix, unlike the other In-state properties.
                /// </summary>
                public bool HasInForceCast => _inForceCast;

                public bool InHold => _inHold;

                public bool InPatrol => _inPatrol;

                public int CurrentTargetPower => _currentTargetPower;

                public bool HasFightTarget => _hasFightTarget;

                public bool AttackInProgress => _attackInProgress;

                public AgentTarget NavigationAgentTarget => _navigationAgentTarget;

                public AgentStatus NavigationAgentStatus => _navigationAgentStatus;

                public float3 Position => _position;

                public quaternion Rotation => _rotation;

                public float2 DefendAnchor => _defendAnchor;

                public float2 Forward => _forward;

                public float4x4 WorldToLocal => _worldToLocal;

                public int RegionId => _regionId;

                public int AreaId => _areaId;

                public UnitSearchFilter SearchFiler => _searchFiler;

                public float AttackRangeMin => _attackRangeMin;

                public float AttackRangeMax => _attackRangeMax;

                public float AttackSearchRangeMax => _attackSearchRangeMax;

                public float AttackRangeMinSq => _attackRangeMinSq;

                public float AttackRangeMaxSq => _attackRangeMaxSq;

                public float AttackSearchRangeMaxSq => _attackSearchRangeMaxSq;

                public float EmptySiegeSearchRadiusSq => _emptySiegeSearchRadiusSq;

                public EnemyResurrectionSkill EnemyResurrectionSkill => _enemyResurrectionSkill;

                public PlayerResurrectionSkill PlayerResurrectionSkill => _playerResurrectionSkill;

                public MeteorCastSkill MeteorCastSkill => _meteorCastSkill;

                public CocoonSkill CocoonSkill => _cocoonSkill;

                public SummonSkill SummonSkill => _summonSkill;

                public HealerSkill HealSKill => _healSKill;

                public CavalrySkill CavalrySkill => _cavalrySkill;

                public SkillsData SkillsData => _skillsData;

                public SpatialSearchMap Map => _map;

                public SpatialSearchMap MapEnemyHighPriority => _mapEnemyHighPriority;

                public SpatialSearchMap MapEnemyMediumPriority => _mapEnemyMediumPriority;

                public SpatialSearchMap MapEnemyLowPriority => _mapEnemyLowPriority;

                public SpatialSearchMap MapFriendly => _mapFriendly;

                public SpatialSearchMap MapBuildings => _mapBuildings;

                public bool HasWayTrackData => _hasWayTrackData;

                public bool HasPickableSpawnerOnDestroy => _hasPickableSpawnerOnDestroy;

                public InForceAttack InForceAttackData => _inForceAttackData;

                public InAttackInMove InAttackInMoveData => _inAttackInMoveData;

                public InForceCast InForceCastData => _inForceCastData;

                public CastTarget CastTarget => _castTargetData;

                public FightTarget FightTarget => _fightTargetData;

                public InPatrol InPatrolData => _inPatrolData;

                public Enemy EnemyData => _enemyData;

                public EnemyUnitMetadata EnemyUnitMetadata => _enemyUnitMetadata;

                public PickableSpawnerOnDestroy PickableSpawnerOnDestroy => _pickableSpawnerOnDestroy;

                /// <summary>
                /// Takes the chunk and the job by ref and sets the chunk-wide fields from chunk.Has
                /// checks against the job's read-only type handles.
                /// </summary>
                public CurrentInfo(ref ArchetypeChunk chunk, ref SearchJob jobData)
                {
                    UngUtilitySearch = false;
                    UngBestScore = 0f;
                    UngSearchRange = 0f;
                    UngMyDps = 0f;
                    // Each chunk.Has result holds for every entity in the chunk, since all of them
                    // share one archetype.
                    _needTargetUpdate = chunk.Has<UpdateUnitTargetTask>(jobData._updateUnitTargetTaskHandleRO);
                    _isEnemyResurrector = chunk.Has<EnemyResurrector>(jobData._enemyResurrectorHandleRO);
                    _isPlayerResurrector = chunk.Has<PlayerResurrector>(jobData._playerResurrectorHandleRO);
                    _isMeteorCaster = chunk.Has<MeteorCaster>(jobData._meteorCasterHandleRO);
                    _isCocoonCaster = chunk.Has<CocoonCaster>(jobData._cocoonCasterHandleRO);
                    _isSummoner = chunk.Has<Summoner>(jobData._summonerHandleRO);
                    _isHealer = chunk.Has<Healer>(jobData._healerHandleRO);
                    _isCavalry = chunk.Has<CavalrySkillData>(jobData._cavalrySkillDataHandleRO);
                    _isRange = chunk.Has<RangeUnit>(jobData._rangeUnitHandleRO);
                    _isMelee = chunk.Has<MeleeUnit>(jobData._meleeUnitHandleRO);
                    _isOnTower = chunk.Has<UnitOnTower>(jobData._unitOnTowerHandleRO);
                    _isEnemy = chunk.Has<Enemy>(jobData._enemyHandleRO);
                    _hasEnemyUnitMetadata = chunk.Has<EnemyUnitMetadata>(jobData._enemyUnitMetadataHandleRO);
                    // The unit counts as a wave enemy if the chunk has either WaveHolderReference
                    // or WithFinalWave.
                    _isWaveEnemy = chunk.Has<WaveHolderReference>(jobData._waveHolderReferenceHandleRO)
                        || chunk.Has<WithFinalWave>(jobData._withFinalWaveHandleRO);
                    _inAttackInMove = chunk.Has<InAttackInMove>(jobData._inAttackInMoveHandleRO);
                    _inFight = chunk.Has<InFight>(jobData._inFightHandleRO);
                    _inCast = chunk.Has<InCast>(jobData._inCastHandleRO);
                    _inDefend = chunk.Has<InDefend>(jobData._inDefendHandleRO);
                    _inForceAttack = chunk.Has<InForceAttack>(jobData._inForceAttackHandleRO);
                    _inForceCast = chunk.Has<InForceCast>(jobData._inForceCastHandleRO);
                    _inHold = chunk.Has<InHold>(jobData._inHoldHandleRO);
                    _inPatrol = chunk.Has<InPatrol>(jobData._inPatrolHandleRO);
                    _hasCastTarget = chunk.Has<CastTarget>(jobData._castTargetHandleRO);
                    _hasFightTarget = chunk.Has<FightTarget>(jobData._fightTargetHandleRO);
                    // Starts empty and ORs in one bit per skill data component present; a chunk
                    // with HealSkillData and CocoonSkillData ends up as Heal | Cocoon.
                    _castInCooldown = UnitSkillType.None;
                    if (chunk.Has<HealSkillData>(jobData._healSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.Heal;
                    if (chunk.Has<SummonSkillData>(jobData._summonSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.Summon;
                    if (chunk.Has<MeteorCastSkillData>(jobData._meteorCastSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.Meteor;
                    if (chunk.Has<EnemyResurrectionSkillData>(jobData._enemyResurrectionSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.EnemyResurrection;
                    if (chunk.Has<PlayerResurrectionSkillData>(jobData._playerResurrectionSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.AllyResurrection;
                    if (chunk.Has<CocoonSkillData>(jobData._cocoonSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.Cocoon;
                    // Tests UnitQueueCommand through _wayTrackDataHandleRO, not a component named
                    // after the field.
                    _hasWayTrackData = chunk.Has<UnitQueueCommand>(jobData._wayTrackDataHandleRO);
                    // Reads the six role flags set above, so it must come after them; any one of
                    // those flags makes the unit a caster.
                    _isCaster = _isSummoner || _isEnemyResurrector || _isPlayerResurrector || _isMeteorCaster || _isHealer || _isCocoonCaster;
                    _hasRageSkillData = chunk.Has<RageSkillData>(jobData._rageSkillDataHandleRO);
                    _hasBerserkSkillData = chunk.Has<BerserkSkillData>(jobData._berserkSkillDataHandleRO);
                    _hasLastStandSkillData = chunk.Has<LastStandSkillData>(jobData._lastStandSkillDataHandleRO);
                    _hasPickableSpawnerOnDestroy = chunk.Has<PickableSpawnerOnDestroy>(jobData._pickableSpawnerOnDestroyHandleRO);

                    // The remaining fields, including the entity, position, ranges, skills and
                    // maps, receive zero or default values here, so the struct leaves the
                    // constructor fully assigned.
                    FightState = default(UnitFightState);

                    _batchIndex = 0;

                    _e = default(Entity);

                    _objectId = 0;

                    _unitData = default(UnitBaseData);

                    _unitSizeData = default(UnitSizeBaseData);

                    _searchTick = false;

                    _noEnemies = false;

                    _hasLoiteringData = false;

                    _ignoreTargetsBehindObstacles = false;

                    _defendIgnore = false;

                    _currentTargetPower = 0;

                    _hasAttackCooldown = false;

                    _attackInProgress = false;

                    _navigationAgentTarget = default(AgentTarget);

                    _navigationAgentStatus = default(AgentStatus);

                    _position = default(float3);

                    _rotation = default(quaternion);

                    _defendAnchor = default(float2);

                    _forward = default(float2);

                    _worldToLocal = default(float4x4);

                    // Entity.Null is the same value as default(Entity), which the entity field
                    // above also uses.
                    _towerEntity = Entity.Null;

                    _regionId = 0;

                    _areaId = 0;

                    // The search filter starts at UnitSearchFilter.None, matching the empty
                    // starting value of the skill masks.
                    _searchFiler = UnitSearchFilter.None;

                    _attackRangeMin = 0f;

                    _attackRangeMax = 0f;

                    _attackSearchRangeMax = 0f;

                    _towerMinRange = 0f;

                    _towerMaxRangeModify = 0f;

                    _attackRangeMinSq = 0f;

                    _attackRangeMaxSq = 0f;

                    _attackSearchRangeMaxSq = 0f;

                    _emptySiegeSearchRadiusSq = 0f;

                    _enemyResurrectionSkill = default(EnemyResurrectionSkill);

                    _playerResurrectionSkill = default(PlayerResurrectionSkill);

                    _meteorCastSkill = default(MeteorCastSkill);

                    _cocoonSkill = default(CocoonSkill);

                    _summonSkill = default(SummonSkill);

                    _healSKill = default(HealerSkill);

                    _cavalrySkill = default(CavalrySkill);

                    _map = default(SpatialSearchMap);

                    _mapEnemyHighPriority = default(SpatialSearchMap);

                    _mapEnemyMediumPriority = default(SpatialSearchMap);

                    _mapEnemyLowPriority = default(SpatialSearchMap);

                    _mapFriendly = default(SpatialSearchMap);

                    _mapBuildings = default(SpatialSearchMap);

                    _inForceAttackData = default(InForceAttack);

                    _inAttackInMoveData = default(InAttackInMove);

                    _inForceCastData = default(InForceCast);

                    _castTargetData = default(CastTarget);

                    _fightTargetData = default(FightTarget);

                    _inPatrolData = default(InPatrol);

                    _enemyData = default(Enemy);

                    _enemyUnitMetadata = default(EnemyUnitMetadata);

                    _skillsData = default(SkillsData);

                    // Starts at UnitSkillType.None and is kept separate from the _castInCooldown
                    // bits built above from the chunk's components.
                    _enabledSkillsMask = UnitSkillType.None;

                    _pickableSpawnerOnDestroy = default(PickableSpawnerOnDestroy);
                }
            }
        }
        // End SearchJob.
    }
}
